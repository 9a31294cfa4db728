/*
 * Runs Program.Main with --self-test in-process, with the console captured, and checks both
 * outcomes. With the port free the checks print PASS and return 0. With a listener on the Serato
 * port that accepts each connection and closes it at once, the checks print FAIL to standard error
 * and return 1.
 */
using System.Net;
using System.Net.Sockets;

namespace CydaRo.DJConnector.Windows.Tests;

[Collection("Connector")]
public sealed class SelfTestTests
{
    [Fact]
    public void SelfTestPrintsPassAndExitsZero()
    {
        var (code, output, _) = RunSelfTest();
        Assert.Equal(0, code);
        Assert.Contains("PASS", output);
    }

    [Fact]
    public void SelfTestPrintsFailAndExitsOneWhenTheServerCannotAnswer()
    {
        // Something else holds the Serato port and drops every connection, so the root check fails.
        TcpListener blocker = new(IPAddress.Any, 53731);
        blocker.Start();
        _ = Task.Run(async () =>
        {
            // Each connection is closed at once; the exception raised when the listener stops ends
            // the loop.
            try { while (true) (await blocker.AcceptTcpClientAsync()).Dispose(); }
            catch (Exception) { }
        });
        try
        {
            var (code, _, error) = RunSelfTest();
            Assert.Equal(1, code);
            Assert.StartsWith("FAIL", error);
        }
        finally { blocker.Stop(); }
    }

    private static (int Code, string Output, string Error) RunSelfTest()
    {
        // The real writers are kept so the finally block can restore them for later tests.
        TextWriter output = Console.Out, error = Console.Error;
        StringWriter capturedOutput = new(), capturedError = new();
        Console.SetOut(capturedOutput);
        Console.SetError(capturedError);
        try { return (Program.Main(["--self-test"]), capturedOutput.ToString(), capturedError.ToString()); }
        finally
        {
            Console.SetOut(output);
            Console.SetError(error);
        }
    }
}
