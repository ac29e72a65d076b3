// Firebase の代わりのスタブ (stand-in): 127.0.0.1 でサーバーを起動する。
//   dotnet run --project stubs/firebase -- 9099     （ポートを省くと空いているポートを使う）
// V-Shift 側では FIREBASE_AUTH_EMULATOR_HOST と FIREBASE_DATABASE_EMULATOR_HOST を表示された host:port にする。
using System;
using System.Threading;

namespace FirebaseStandIn
{
    public static class Program
    {
        public static void Main(string[] args)
        {
            int port = args.Length > 0 ? int.Parse(args[0]) : 0;
            using var server = FirebaseServer.Start(port);
            Console.WriteLine($"Firebase stand-in listening on {server.Host}");
            Console.WriteLine($"  FIREBASE_AUTH_EMULATOR_HOST={server.Host}");
            Console.WriteLine($"  FIREBASE_DATABASE_EMULATOR_HOST={server.Host}");
            Console.WriteLine("Ctrl+C で終了");
            var exit = new ManualResetEventSlim();
            Console.CancelKeyPress += (s, e) => { e.Cancel = true; exit.Set(); };
            exit.Wait();
        }
    }
}
