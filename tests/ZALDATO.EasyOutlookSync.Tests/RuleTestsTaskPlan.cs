/*
 * Tests how ScheduledTaskUpgradePlan recognises a product's scheduled tasks and repoints their
 * Exec action from an old Cli executable to the Scheduled executable. Each test builds task XML
 * with Xml and passes it through Plan, which uses a fixed app folder, one known user SID and a
 * file-existence stub. It then checks either the returned plan or the null result together with
 * the issue text.
 */
using ZALDATO.EasyOutlookSync.Contracts;
using ZALDATO.EasyOutlookSync.Hosting;

namespace ZALDATO.EasyOutlookSync.Tests;

public sealed class RuleTestsTaskPlan
{
    private static readonly string App = Path.Combine(Path.GetTempPath(), "EasyOutlookSync App");
    /// <summary>
    /// Plan's stub reports only this path as existing, so a rewrite can succeed only when this is
    /// the target.
    /// </summary>
    private static readonly string Scheduled = Path.Combine(App, "JalriRo.EasyOutlookSync.Domus1000.Scheduled.exe");

    /// <summary>
    /// Builds task XML in the task scheduler schema with one Author principal and one Exec action;
    /// the default user and logon are the values Plan accepts.
    /// </summary>
    private static string Xml(string command, string user = "S-1-5-21-1", string logon = "InteractiveToken") => $"""
        <?xml version="1.0" encoding="UTF-16"?>
        <Task version="1.2" xmlns="http://schemas.microsoft.com/windows/2004/02/mit/task">
          <Principals><Principal id="Author"><UserId>{user}</UserId><LogonType>{logon}</LogonType></Principal></Principals>
          <Actions Context="Author">
            <Exec><Command>{command}</Command><Arguments>--profile p.json --once</Arguments></Exec>
          </Actions>
        </Task>
        """;

    /// <summary>
    /// Passing fileExists false makes every path report missing, which includes the Scheduled
    /// target.
    /// </summary>
    private static ScheduledTaskUpgradePlan? Plan(string xml, out string? issue, bool fileExists = true, string name = @"\EasyOutlookSync.Domus1000.p1")
        => ScheduledTaskUpgradePlan.Create(name, xml, DomusProduct.Domus1000, App, new HashSet<string> { "S-1-5-21-1" },
            path => fileExists && path == Scheduled, out issue);

    /// <summary>
    /// A name matches only with the Domus1000 prefix, ignoring case, and a non-empty suffix with no
    /// spaces or backslashes; a leading folder path is allowed.
    /// </summary>
    [Theory]
    [InlineData(@"\Sub\EasyOutlookSync.Domus1000.a-1_B", DomusProduct.Domus1000, true)]
    [InlineData("easyoutlooksync.domus1000.x", DomusProduct.Domus1000, true)]
    [InlineData("EasyOutlookSync.Domus1000.", DomusProduct.Domus1000, false)]
    [InlineData("EasyOutlookSync.Domus1000.a b", DomusProduct.Domus1000, false)]
    [InlineData("EasyOutlookSync.DomusErp.a", DomusProduct.Domus1000, false)]
    [InlineData(@"EasyOutlookSync.Domus1000.a\Other", DomusProduct.Domus1000, false)]
    public void ProductTaskNames(string name, DomusProduct product, bool expected)
        => Assert.Equal(expected, ScheduledTaskUpgradePlan.IsProductTask(name, product));

    /// <summary>
    /// Both old Cli names map to Scheduled; the rows also cover a quoted command and an unquoted
    /// one.
    /// </summary>
    [Theory]
    [InlineData("ZALDATO.EasyOutlookSync.Domus1000.Cli.exe", true)]
    [InlineData("JalriRo.EasyOutlookSync.Domus1000.Cli.exe", false)]
    public void OldCliActionPointsAtScheduledProgram(string cli, bool quoted)
    {
        var command = Path.Combine(App, cli);
        var plan = Plan(Xml(quoted ? $"\"{command}\"" : command), out var issue);
        Assert.Null(issue);
        Assert.NotNull(plan);
        Assert.Equal((1, "S-1-5-21-1"), (plan.ChangedActions, plan.UserId));
        // Quotes in the input command must survive around the new path.
        Assert.Contains($"<Command>{(quoted ? $"\"{Scheduled}\"" : Scheduled)}</Command>", plan.UpdatedXml);
        Assert.DoesNotContain(cli, plan.UpdatedXml);
        // The arguments must come through unchanged.
        Assert.Contains("--profile p.json --once", plan.UpdatedXml);
    }

    /// <summary>
    /// An unknown user, a Cli in a subfolder or another exe gives null and no issue; Password logon
    /// or a missing target gives null plus an issue containing issuePart.
    /// </summary>
    [Theory]
    [InlineData("S-1-5-21-2", "InteractiveToken", true, "", null)]
    [InlineData("S-1-5-21-1", "Password", true, "", "Anmeldung")]
    [InlineData("S-1-5-21-1", "InteractiveToken", false, "", "fehlt")]
    [InlineData("S-1-5-21-1", "InteractiveToken", true, "sub", null)]
    [InlineData("S-1-5-21-1", "InteractiveToken", true, "other.exe", null)]
    public void TasksLeftAlone(string user, string logon, bool fileExists, string variant, string? issuePart)
    {
        var command = variant switch
        {
            "sub" => Path.Combine(App, "sub", "ZALDATO.EasyOutlookSync.Domus1000.Cli.exe"),
            "other.exe" => Path.Combine(App, "other.exe"),
            _ => Path.Combine(App, "ZALDATO.EasyOutlookSync.Domus1000.Cli.exe")
        };
        Assert.Null(Plan(Xml(command, user, logon), out var issue, fileExists));
        if (issuePart is null) Assert.Null(issue); else Assert.Contains(issuePart, issue);
    }

    [Fact]
    public void OtherProductsTaskIgnored()
    {
        // The command matches, but a DomusErp task name is skipped without raising an issue.
        Assert.Null(Plan(Xml(Path.Combine(App, "ZALDATO.EasyOutlookSync.Domus1000.Cli.exe")), out var issue, name: "EasyOutlookSync.DomusErp.p1"));
        Assert.Null(issue);
    }
}
