/*
 * Starts pyftpdlib, tinyproxy or microsocks as a child process on a free loopback port, each with
 * its own temporary folder. Helpers read that folder and build MelveFen clients pointed at it. The
 * constructor blocks until the port accepts a TCP connection, so a returned Service is ready to
 * use; Dispose kills the process and deletes the folder. WithOwner runs async work on one shared
 * WinForms thread and polls for newly visible forms, so tests can drive the dialogs the code under
 * test opens.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using Xunit;

// WinForms dialogs and the global settings are shared, so tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace RENVATIX.Tests
{
    /// <summary>A server on a free loopback port with a temporary folder, stopped on Dispose.</summary>
    sealed class Service : IDisposable
    {
        /// <summary>
        /// Field initializers run before the constructor body, so Port and Dir are already set when
        /// command(this) builds the command line.
        /// </summary>
        public readonly int Port = FreePort();
        /// <summary>
        /// The "N" format gives the GUID as 32 hex digits without hyphens, which yields a distinct
        /// folder for each Service.
        /// </summary>
        public readonly string Dir = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "ftptest-" + Guid.NewGuid().ToString("N"))).FullName;
        readonly Process process;

        Service(Func<Service, string> command)
        {
            // exec replaces the shell with the server, so this Process handle is the server itself
            // and Kill in Dispose stops it. The server's output goes to /dev/null.
            process = Process.Start(new ProcessStartInfo("/bin/sh", "-c \"exec " + command(this) + " >/dev/null 2>&1\"") { UseShellExecute = false });
            // Retries every 100 ms. The filter only catches while i is below 100, so after about
            // ten seconds of refused connections the SocketException escapes and the constructor
            // throws.
            for (int i = 0; ; i++)
            {
                try { using (new TcpClient("127.0.0.1", Port)) return; }
                catch (SocketException) when (i < 100) { Thread.Sleep(100); }
            }
        }

        public static Service Ftp()
        {
            // -w enables writes so uploads can succeed. user and secret match the default password
            // of Fen.
            return new Service(s => "/usr/bin/python3 -m pyftpdlib -i 127.0.0.1 -p " + s.Port + " -u user -P secret -w -d " + s.Dir);
        }

        /// <summary>tinyproxy (HTTP CONNECT), answering 407 without the login puser / ppass.</summary>
        public static Service HttpProxy()
        {
            return new Service(s =>
            {
                File.WriteAllText(s.Dir + "/tinyproxy.conf", "Port " + s.Port + "\nListen 127.0.0.1\nAllow 127.0.0.1\nBasicAuth puser ppass\n");
                return "tinyproxy -d -c " + s.Dir + "/tinyproxy.conf";
            });
        }

        /// <summary>microsocks (SOCKS5) with the login suser / spass.</summary>
        public static Service Socks5()
        {
            return new Service(s => "microsocks -i 127.0.0.1 -p " + s.Port + " -u suser -P spass");
        }

        public static int FreePort()
        {
            // Port 0 lets the OS choose any free port. The listener is stopped before returning,
            // so the port is only probably still free when it is used.
            TcpListener listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return port;
        }

        /// <summary>
        /// Maps a path relative to the server root; "" gives Dir itself, as used by Names("").
        /// </summary>
        public string this[string path] { get { return Path.Combine(Dir, path); } }

        /// <summary>Writes a file into the server's folder, creating its directory.</summary>
        public byte[] Put(string path, int length)
        {
            byte[] data = Random(length);
            Directory.CreateDirectory(Path.GetDirectoryName(this[path]));
            File.WriteAllBytes(this[path], data);
            return data;
        }

        public string[] Names(string dir)
        {
            // Lists only the top level of dir, as bare names in sorted order, so results can be
            // compared with fixed arrays.
            return Directory.GetFileSystemEntries(this[dir]).Select(Path.GetFileName).OrderBy(n => n).ToArray();
        }

        public MelveFen Fen(string password = "secret")
        {
            return new MelveFen("127.0.0.1", Port, "user", password);
        }

        public MelveFenConnection Connect()
        {
            MelveFenConnection connection = Fen().GetFtpConnection();
            connection.Connect();
            return connection;
        }

        public static byte[] Random(int length)
        {
            byte[] data = new byte[length];
            // Seeding with length makes the bytes repeatable: the same length always yields the
            // same content.
            new Random(length).NextBytes(data);
            return data;
        }

        /// <summary>One UI thread for all tests: Mono's WinForms serves one message loop well, not one per test.</summary>
        static readonly Lazy<SynchronizationContext> ui = new Lazy<SynchronizationContext>(() =>
        {
            // The thread installs a WinForms synchronization context and publishes it before
            // Application.Run starts the message loop that executes everything posted to it.
            // Result blocks the first caller until the context is ready.
            TaskCompletionSource<SynchronizationContext> ready = new TaskCompletionSource<SynchronizationContext>();
            Thread thread = new Thread(() =>
            {
                SynchronizationContext.SetSynchronizationContext(new WindowsFormsSynchronizationContext());
                ready.SetResult(SynchronizationContext.Current);
                Application.Run();
            }) { IsBackground = true };
            // WinForms needs a single-threaded apartment. IsBackground lets the test process exit
            // while the loop is still running.
            thread.SetApartmentState(ApartmentState.STA);
            thread.Start();
            return ready.Task.Result;
        });

        /// <summary>Runs job with an owner form on the UI thread, and hands each dialog that opens to onDialog.</summary>
        public static bool WithOwner(Func<Form, Task<bool>> job, Action<Form> onDialog)
        {
            TaskCompletionSource<bool> done = new TaskCompletionSource<bool>();
            // Post queues the work onto the UI thread while the test thread waits on done below.
            ui.Value.Post(state =>
            {
                HashSet<Form> seen = new HashSet<Form>();
                Form owner = new Form { Text = "Owner" };
                // A WinForms timer ticks on the UI thread, so it can scan OpenForms while the job
                // is awaiting. seen.Add is false for forms already handed over, so each dialog
                // reaches onDialog once, and ToList copies the list first because the callbacks
                // may close forms.
                System.Windows.Forms.Timer timer = new System.Windows.Forms.Timer { Interval = 200 };
                timer.Tick += (s, e) =>
                {
                    foreach (Form dialog in Application.OpenForms.Cast<Form>().Where(f => f != owner && f.Visible && seen.Add(f)).ToList()) onDialog(dialog);
                };
                timer.Start();
                // The continuation runs on the UI context so the timer and owner are disposed on
                // their own thread. A fault is passed on to done, so Result below rethrows it.
                job(owner).ContinueWith(t =>
                {
                    timer.Dispose();
                    owner.Dispose();
                    if (t.IsFaulted) done.SetException(t.Exception); else done.SetResult(t.Result);
                }, TaskScheduler.FromCurrentSynchronizationContext());
            }, null);
            // The two-minute bound makes a dialog left open fail the test instead of hanging it.
            Assert.True(done.Task.Wait(TimeSpan.FromMinutes(2)), "the UI thread did not finish");
            return done.Task.Result;
        }

        public static T Find<T>(Form form, string name) where T : Control
        {
            // Single throws unless exactly one control with that name exists anywhere in the
            // form's control tree.
            return (T)form.Controls.Find(name, true).Single();
        }

        public void Dispose()
        {
            // Waiting for exit before deleting ensures the server no longer holds the folder when
            // it is removed.
            process.Kill();
            process.WaitForExit();
            Directory.Delete(Dir, true);
        }
    }
}
