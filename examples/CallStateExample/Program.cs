// The caller's part: reads a call state from a JSON file (its ClassName picks the type), runs it
// through NordelixClient, which finds or starts the ValriTor helper, and prints what comes back.
//
//   CallStateExample <callState.json> [logDir]
using System;
using System.IO;
using System.Text.Json;
using System.Text.Json.Nodes;
using ValriTor;
using ValriTor.NordelixArasFileClient;
using ValriTor.NordelixArasSoapClient;

internal static class Program
{
    private static int Main(string[] args)
    {
        if (args.Length < 1)
        {
            Console.Error.WriteLine("usage: CallStateExample <callState.json> [logDir]");
            return 2;
        }
        string json = File.ReadAllText(args[0]);
        NordelixMethodCallState state = JsonNode.Parse(json)["ClassName"]?.ToString() switch
        {
            "SoapClientCallState" => JsonSerializer.Deserialize<SoapClient.SoapClientCallState>(json),
            "FileClientCallState" => JsonSerializer.Deserialize<FileClient.FileClientCallState>(json),
            "NordelixIpcPing" => JsonSerializer.Deserialize<NordelixIpcPing>(json),
            "NordelixIpcServerShutdown" => JsonSerializer.Deserialize<NordelixIpcServerShutdown>(json),
            string other => throw new ArgumentException("Unknown ClassName '" + other + "'."),
            null => throw new ArgumentException("The call state has no ClassName.")
        };
        using (NordelixClient client = new NordelixClient(args.Length > 1 ? args[1] : null))
        {
            int result = client.Execute(state);
            Console.WriteLine("Result: " + result);
        }
        Console.WriteLine("State: " + state.State);
        Console.WriteLine("Tag: " + state.Tag);
        return 0;
    }
}
