// Plays the AIR app's part: creates the extension's context, registers MainController's
// functions, calls them with the lines typed on standard input, prints the status events it
// gets, and disposes the context at the end of input.
using System;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using TuaRua.FreSharp;
using TuaRua.FreSharp.Exceptions;

namespace DiscordRPCANELib.Example
{
    public static class Program
    {
        public static void Main()
        {
            var controller = new MainController();
            controller.Context = new FreContext(OnStatusEvent);
            Console.WriteLine("functions: " + string.Join(", ", controller.GetFunctions()));
            Console.WriteLine("type a JSON array a line, the function's name and its arguments, e.g. [\"init\"]");

            string line;
            while ((line = Console.ReadLine()) != null)
            {
                try
                {
                    JsonArray call = JsonNode.Parse(line).AsArray();
                    string name = (string)call[0];
                    if (!controller.FunctionsDict.TryGetValue(name, out var function))
                    {
                        Console.WriteLine("unknown function " + name);
                        continue;
                    }
                    IntPtr[] argv = call.Skip(1).Select(arg => FreObjects.ToHandle(ToAs3(arg))).ToArray();
                    IntPtr result = function(IntPtr.Zero, (uint)argv.Length, argv);
                    Console.WriteLine(result != IntPtr.Zero && FreObjects.ValueOf(result) is FreException e ? "error " + e.Message : "ok");
                }
                catch (Exception e)
                {
                    Console.WriteLine("exception " + e.Message);
                }
            }
            controller.OnFinalize();
        }

        /// <summary>
        /// A JSON string is an AS3 String, a number an AS3 Number, and null the AS3 null.
        /// </summary>
        private static object ToAs3(JsonNode arg)
        {
            if (arg == null)
            {
                return null;
            }
            return arg.GetValueKind() == JsonValueKind.Number ? arg.GetValue<double>() : arg.GetValue<string>();
        }

        private static void OnStatusEvent(string name, string value)
        {
            Console.WriteLine("event " + name + " " + value);
            if (name == "DiscordOnJoinRequestedEvent")
            {
                // The id to answer with: the lowercase hex MD5 of the event's UTF-8 payload.
                Console.WriteLine("id " + Convert.ToHexStringLower(MD5.HashData(Encoding.UTF8.GetBytes(value))));
            }
        }
    }
}
