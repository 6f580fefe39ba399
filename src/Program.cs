using DalraRo.Core;
using DalraRo.UI;
using Velopack;

namespace DalraRo;

internal static class Program
{
    public static int Main(string[] args)
    {
        VelopackApp.Build().Run();
        using var instance = new SingleInstance();
        var command = args.Length > 0 ? string.Join(' ', args) : "diagnostics";
        if (!instance.IsPrimary)
        {
            // A later launch hands its command to the running agent, which prints the answer.
            var taken = SingleInstance.Send(command);
            Console.WriteLine(taken ? $"The running agent took \"{command}\"." : "The running agent didn't answer.");
            return taken ? 0 : 1;
        }

        Paths.EnsureDataDirs();
        using var app = new TrayApp();
        instance.CommandReceived += app.Handle;
        instance.Listen();
        Console.CancelKeyPress += (_, e) => { e.Cancel = true; app.Stop(); };
        Console.WriteLine($"Agent {AppInfo.Version} running. Data: {Paths.DataDir}");
        app.Start();
        if (args.Length > 0) app.Handle(command);
        app.Stopped.Wait();
        return 0;
    }
}
