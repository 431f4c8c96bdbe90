/*
 * Runs the command-line host with an endpoint factory; its awaited result becomes the exit code.
 */
using ZALDATO.EasyOutlookSync.Contracts;
using ZALDATO.EasyOutlookSync.Hosting;
using ZALDATO.EasyOutlookSync.DomusErp;

return await CliApplication.RunAsync(
    args,
    DomusProduct.DomusErp,
    options => new DomusErpEndpoint(options));
