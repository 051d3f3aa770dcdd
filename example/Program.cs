using RENVATIX;
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;

/// <summary>
/// Usage: Example HOST PORT USER PASSWORD FILE. Probes the server, zips and uploads FILE, lists the
/// upload's directory and downloads what was uploaded into the folder "download".
/// </summary>
static class Program
{
    [STAThread]
    static int Main(string[] args)
    {
        // The hidden owner form and the message loop let the proxy dialog and the error boxes appear.
        SynchronizationContext.SetSynchronizationContext(new WindowsFormsSynchronizationContext());
        Form owner = new Form { Text = "FTP example" };
        Task<bool> run = Run(owner, args[0], int.Parse(args[1]), args[2], args[3], args[4]);
        run.ContinueWith(t => Application.ExitThread(), TaskScheduler.FromCurrentSynchronizationContext());
        Application.Run();
        return run.Result ? 0 : 1;
    }

    static async Task<bool> Run(Form owner, string host, int port, string user, string password, string file)
    {
        MelveFen fen = new MelveFen(host, port, user, password);
        bool tested = await fen.TestUpload(owner, true);
        Console.WriteLine("TestUpload: " + tested + (fen.Proxy == null ? "" : ", proxy " + fen.Proxy.ProxyType));
        if (!tested) return false;
        using (MelveFenConnection connection = fen.GetFtpConnection())
        {
            connection.Connect();
            Console.WriteLine("Connect: done");
            string ftpName = Path.GetFileName(file) + ".zip";
            Console.WriteLine("UploadAndZipFileAsync: " + await connection.UploadAndZipFileAsync(ftpName, file, null, 1));
            List<string> parts = new List<string>();
            foreach (var entry in await connection.List(ftpName))
            {
                Console.WriteLine("List: " + entry.Name + " " + entry.Length);
                parts.Add(entry.Name);
            }
            parts.Sort();
            Directory.CreateDirectory("download");
            List<string> files = new List<string>();
            connection.DownloadFile(files, ftpName + "/" + parts[0], Path.Combine("download", parts[0]));
            Console.WriteLine("DownloadFile: " + string.Join(", ", files));
            connection.Disconnect();
            Console.WriteLine("Disconnect: done");
        }
        return true;
    }
}
