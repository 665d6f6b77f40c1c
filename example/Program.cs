/*
 * Dispatches on the first argument: login runs the OAuth flow through OAuthCli and prints both
 * tokens, while cmd and ps pass one command string to Runner and print what it returns.
 */
using System;
using System.Threading.Tasks;

namespace roustabout.oauth2.example
{
    public class Program
    {
        public static async Task<int> Main(string[] args)
        {
            if (args.Length == 6 && args[0] == "login")
            {
                // args[3] is the callback port; long.Parse throws on non-numeric input instead of
                // reaching the usage message.
                var tokens = await new OAuthCli(args[1], args[2], long.Parse(args[3]), args[4], args[5]).Login();
                Console.WriteLine($"token: {tokens.Token}");
                Console.WriteLine($"refresh token: {tokens.Refresh}");
                return 0;
            }

            if (args.Length == 2 && args[0] == "cmd")
            {
                Console.WriteLine($"returned: {Runner.RunCommand(args[1])}");
                return 0;
            }

            if (args.Length == 2 && args[0] == "ps")
            {
                Console.WriteLine($"returned: {Runner.RunPSCommand(args[1])}");
                return 0;
            }

            Console.Error.WriteLine("usage: login APPID SECRET CALLBACKPORT TOKENURL AUTHURL | cmd COMMAND | ps COMMAND");
            return 2;
        }
    }
}
