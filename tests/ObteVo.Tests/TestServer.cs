// Shared by the tests that run the app against the IRP server stand-in (stubs/IrpServer): one server
// per test run, in this process, on its usual loopback ports (DNS 127.0.0.1:53 needs root) with a
// fresh state folder; fresh users; the host's steps of an enrolment by e-mail and password.
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Collections.Generic;
using Android.App;
using ObteVo.Data.Manager;
using ObteVo.Helpers;
using ObteVo.Host;

namespace ObteVo.Tests
{
    static class TestServer
    {
        /// <summary>No test asks a resolver off this machine: the app's public fallbacks are loopback too.</summary>
        [System.Runtime.CompilerServices.ModuleInitializer]
        internal static void KeepDnsOnThisMachine()
        {
            Environment.SetEnvironmentVariable("OBTEVO_PUBLIC_DNS", "127.0.0.1");
        }

        static readonly Lazy<IrpServer.Server> server = new Lazy<IrpServer.Server>(Start);
        static int users;

        /// <summary>The running server (started on first use, stopped when the test process ends).</summary>
        public static IrpServer.Server Server => server.Value;

        /// <summary>Starts it on the data file beside the tests; waits (bounded) while another run holds the ports.</summary>
        static IrpServer.Server Start()
        {
            var state = Path.Combine(Path.GetTempPath(), "irpserver-tests-" + Guid.NewGuid().ToString("N"));
            var deadline = DateTime.UtcNow.AddSeconds(120);
            while (true)
            {
                try
                {
                    var s = IrpServer.Server.Start(Path.Combine(AppContext.BaseDirectory, "irpserver.data"), state);
                    AppDomain.CurrentDomain.ProcessExit += (_, _) => s.Dispose();
                    return s;
                }
                catch (Exception e) when ((e is SocketException || e is HttpListenerException) && DateTime.UtcNow < deadline)
                {
                    System.Threading.Thread.Sleep(1000);
                }
            }
        }

        /// <summary>A user of that domain no test used before (password "pass-N"), with a profile.</summary>
        public static string NewUser(string domain, out string password)
        {
            var n = System.Threading.Interlocked.Increment(ref users);
            var email = $"user{n}@{domain}";
            password = "pass-" + n;
            Server.Data.Users[email] = new IrpServer.Entry(email, new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
            {
                ["password"] = password, ["cn"] = "User " + n, ["o"] = "Org " + n, ["ou"] = "Unit", ["l"] = "Lisbon", ["c"] = "PT",
            });
            return email;
        }

        /// <summary>Runs the app's main-thread loop until the condition holds or the seconds pass.</summary>
        public static bool RunUntil(Func<bool> condition, int seconds = 60)
        {
            var deadline = DateTime.UtcNow.AddSeconds(seconds);
            while (true)
            {
                AndroidHost.RunPending();
                if (condition()) return true;
                if (DateTime.UtcNow > deadline) return false;
                AndroidHost.WaitForWork(50);
            }
        }

        public static bool Shows(string name) => Phone.Views().Any(v => v.Name == name);

        public static string Status => Phone.Views().FirstOrDefault(v => v.Name == "lbLoginStatus")?.Text;

        /// <summary>On Add Certificate, as a user: types the e-mail, taps Login, types the password when asked
        /// and taps Continue; returns once the flow ends (Done or the error button shows).</summary>
        public static void Login(string email, string password)
        {
            _ = Server;
            Phone.Tap("Add Certificate");
            Phone.Type("etUserId", email);
            Phone.Tap("btnLogin");
            if (RunUntil(() => Shows("btnContinue") || Shows("fErrButton")) && Shows("btnContinue"))
            {
                Phone.Type("etPassword", password);
                Phone.Tap("btnContinue");
            }
            RunUntil(() => Shows("btnDone") || Shows("fErrButton"));
        }

        /// <summary>Login, then Done: the new certificate's card shows on the list.</summary>
        public static void Enrol(string email, string password)
        {
            Login(email, password);
            if (!Shows("btnDone")) throw new InvalidOperationException("enrolment of " + email + " ended with: " + Status);
            Phone.Tap("btnDone");
            Phone.Settle();
        }

        /// <summary>Forgets every certificate on the device: rows, secure storage, reminders, installs.</summary>
        public static void ForgetCertificates()
        {
            foreach (var cert in CertificateManager.Instance.GetAll())
            {
                CertHelper.RemoveDataFromSecureStorage(cert.serialNo);
                ObteVo.Utils.NotificationManager.RemoveNotificationForCertificate(cert.serialNo);
                CertificateManager.Instance.RemoveCert(cert.id);
            }
            AndroidHost.InstalledCertificates.Clear();
        }
    }
}
