using System;
using System.IO;
using System.Threading;
using UnityEngine;
using Xunit;

// The engine's objects, the task queues and the text pool are static: the tests share them, one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

static class Helpers
{
    /// <summary>The lines that the action writes to the console.</summary>
    public static string[] Capture(Action action)
    {
        var was = Console.Out;
        var output = new StringWriter();
        Console.SetOut(output);
        try
        {
            action();
        }
        finally
        {
            Console.SetOut(was);
        }
        return output.ToString().Split(new[] { Environment.NewLine }, StringSplitOptions.RemoveEmptyEntries);
    }

    /// <summary>Steps frames, as the engine runs them, until the condition holds or five seconds pass.</summary>
    public static void StepUntil(Func<bool> done)
    {
        for (var i = 0; i < 250 && !done(); i++)
        {
            Thread.Sleep(20);
            StandIn.Step();
        }
    }
}
