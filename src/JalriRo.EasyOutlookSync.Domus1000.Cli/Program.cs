/*
 * Command-line entry point that runs the shared host for Domus1000.
 */
using ZALDATO.EasyOutlookSync.Contracts;
using ZALDATO.EasyOutlookSync.Domus1000;
using ZALDATO.EasyOutlookSync.Hosting;

// The awaited result becomes the process exit code.
return await CliApplication.RunAsync(args, DomusProduct.Domus1000, options => new Domus1000Endpoint(options));
