// Plays the installer's part: `mono RunAction.exe <CustomAction> [NAME=value ...]` gives a session
// the properties NAME=value, calls the custom action of that name with it and prints its result.
using System;
using Microsoft.Deployment.WindowsInstaller;

static class RunAction
{
    static int Main(string[] args)
    {
        if (args.Length == 0)
        {
            Console.Error.WriteLine("usage: mono RunAction.exe <CustomAction> [NAME=value ...]");
            return 1;
        }
        var session = new Session();
        for (int i = 1; i < args.Length; i++)
        {
            int eq = args[i].IndexOf('=');
            session[args[i].Substring(0, eq)] = args[i].Substring(eq + 1);
        }
        var action = typeof(CustomActions.CustomActions).GetMethod(args[0]);
        var result = (ActionResult)action.Invoke(null, new object[] { session });
        Console.WriteLine(args[0] + " returned " + result);
        return 0;
    }
}
