/*
 * Runs dwHttpServer end to end against a device folder named by RAPI_DEVICE_ROOT. Each test gets
 * its own fixture, because xUnit builds one instance per test: a random temporary device holding
 * DWConfig.xml and an InstlDir value, plus a server on a fresh port. Requests go over a raw
 * TcpClient, so the method, body bytes and status line are exactly what the test chooses. Results
 * are checked directly in the device folder, using the layout RAPI maps device paths to.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Net.Sockets;
using System.Text;
using System.Threading.Tasks;
using CommandLine.Utility;
using dwcsrapihttpd;
using Xunit;

// One class, so that the tests sharing RAPI_DEVICE_ROOT and the working folder never race
public class ServerTests : IDisposable
{
    const string Key = "Registry/HKEY_LOCAL_MACHINE/SOFTWARE/Apps/Motorola DataWedge/";
    const string Config = "Application/Install/Config/";
    const string Stored = "Application/DataWedgeStoredConfig/";
    /// <summary>
    /// Shared by all instances and bumped again by tests that start a second server or process, so
    /// no two servers in a run bind the same port; the first fixture gets 18301.
    /// </summary>
    static int _lastPort = 18300;
    readonly string _device = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
    readonly int _port = ++_lastPort;
    readonly dwHttpServer _server;

    public ServerTests()
    {
        // Writes go straight into _device, so they may come before the variable is set, but Start
        // must follow it. With InstlDir set to \Application\Install, /Config/DWConfig.xml should
        // map to this file.
        Write(Config + "DWConfig.xml", "<cfg/>");
        Write(Key + "InstlDir", @"\Application\Install");
        Environment.SetEnvironmentVariable("RAPI_DEVICE_ROOT", _device);
        _server = new dwHttpServer("http://localhost:" + _port + "/", null);
        _server.Start();
    }

    public void Dispose()
    {
        _server.Stop();
        Directory.Delete(_device, true);
    }

    void Write(string path, string text)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(Path.Combine(_device, path)));
        File.WriteAllText(Path.Combine(_device, path), text);
    }

    string Read(string path)
    {
        return File.Exists(Path.Combine(_device, path)) ? File.ReadAllText(Path.Combine(_device, path)) : null;
    }

    string Send(string method, string path, string body = "", int port = 0)
    {
        // A port of 0 means this fixture's server.
        using (TcpClient client = new TcpClient("localhost", port == 0 ? _port : port))
        using (Stream stream = client.GetStream())
        {
            // One byte a char, so that a body can hold any bytes
            byte[] request = Encoding.GetEncoding(28591).GetBytes(method + " " + path + " HTTP/1.1\r\nHost: localhost\r\nConnection: close\r\n"
                + "Content-Length: " + body.Length + "\r\n\r\n" + body);
            // Connection: close lets ReadToEnd below return once the server closes, and
            // Content-Length equals body.Length only because each char becomes one byte.
            stream.Write(request, 0, request.Length);
            return new StreamReader(stream).ReadToEnd();
        }
    }

    [Fact]
    public void TheProgramServesUntilALineOnItsInput()
    {
        ProcessStartInfo start = new ProcessStartInfo("mono", "\"" + typeof(dwHttpServer).Assembly.Location + "\" -port " + ++_lastPort);
        start.UseShellExecute = false;
        start.RedirectStandardInput = true;
        start.RedirectStandardOutput = true;
        start.EnvironmentVariables["RAPI_DEVICE_ROOT"] = _device;
        using (Process program = Process.Start(start))
        {
            Assert.StartsWith("Running", program.StandardOutput.ReadLine());
            Assert.EndsWith("<cfg/>", Send("GET", "/Config/DWConfig.xml", "", _lastPort));
            // An empty line ends Console.ReadLine in Main, which then stops the server, so its
            // handler should print Stopped.
            program.StandardInput.WriteLine();
            // The output ends when the program exits
            Task<string> rest = program.StandardOutput.ReadToEndAsync();
            Assert.True(rest.Wait(30000));
            Assert.Contains("Stopped", rest.Result);
        }
    }

    [Fact]
    public void GetReturnsTheFileUnderTheInstallFolder()
    {
        string response = Send("GET", "/Config/DWConfig.xml");
        Assert.StartsWith("HTTP/1.1 200", response);
        Assert.EndsWith("\r\n\r\n<cfg/>", response);
        Assert.StartsWith("HTTP/1.1 404", Send("GET", "/Config/Missing.xml"));
    }

    [Fact]
    public void PostIsAnsweredAsGet()
    {
        Assert.EndsWith("\r\n\r\n<cfg/>", Send("POST", "/Config/DWConfig.xml", "ignored"));
    }

    [Fact]
    public void PutWritesTheBodyToTheDevice()
    {
        Assert.StartsWith("HTTP/1.1 200", Send("PUT", "/Config/New.xml", "<new/>"));
        Assert.Equal("<new/>", Read(Config + "New.xml"));
        // Code page 28591 sends these chars as bytes 0xff 0xfe 0x00 0x80, and comparing raw bytes
        // checks that the body is stored without text decoding.
        Assert.StartsWith("HTTP/1.1 200", Send("PUT", "/Config/New.bin", "\u00ff\u00fe\u0000\u0080"));
        Assert.Equal(new byte[] { 0xff, 0xfe, 0x00, 0x80 }, File.ReadAllBytes(Path.Combine(_device, Config + "New.bin")));
    }

    [Fact]
    public void DeleteRemovesTheDeviceFile()
    {
        Assert.StartsWith("HTTP/1.1 200", Send("DELETE", "/Config/DWConfig.xml"));
        Assert.Null(Read(Config + "DWConfig.xml"));
    }

    [Fact]
    public void ExportAndImportCopyTheConfiguration()
    {
        Write(Config + "Profiles/A.xml", "<a/>");
        Write(Config + "DWStartupConfig.xml", "<startup/>");
        Assert.EndsWith("\r\n\r\nSUCCESS", Send("GET", "/?export"));
        Assert.Equal("<cfg/>", Read(Stored + "DWConfig.xml"));
        Assert.Equal("<a/>", Read(Stored + "Profiles/A.xml"));
        Assert.Equal("<startup/>", Read(Stored + "DWStartupConfig.xml"));

        Write(Config + "Profiles/B.xml", "<b/>");
        Write(Stored + "DWConfig.xml", "<stored/>");
        // B.xml exists only in the config folder, so its absence afterwards shows that import
        // replaces that folder rather than merging into it.
        Assert.EndsWith("\r\n\r\nSUCCESS", Send("GET", "/?import"));
        Assert.Equal("<stored/>", Read(Config + "DWConfig.xml"));
        Assert.Equal("<a/>", Read(Config + "Profiles/A.xml"));
        Assert.Null(Read(Config + "Profiles/B.xml"));
    }

    [Fact]
    public void WithoutADeviceTheErrorPageSaysSo()
    {
        // RAPI reads the variable on every call, so the running server loses its device without a
        // restart.
        Environment.SetEnvironmentVariable("RAPI_DEVICE_ROOT", _device + "-missing");
        string response = Send("GET", "/Config/DWConfig.xml");
        Assert.StartsWith("HTTP/1.1 404", response);
        Assert.Contains("Mobile device not connected", response);
    }

    [Fact]
    public void LoggingRecordsTheDevicePath()
    {
        // The log is written to the shared working folder, so any earlier file is removed first.
        File.Delete("dwcsrapihttpd.log");
        _server.logEnabled = true;
        Send("GET", "/Config/DWConfig.xml");
        Assert.Contains(@"\Application\Install\Config\DWConfig.xml", File.ReadAllText("dwcsrapihttpd.log"));
    }

    [Fact]
    public void StopAndRestart()
    {
        _server.Stop();
        Assert.False(_server.isRunning);
        // The stopped listener refuses the connection, so TcpClient throws before any request is
        // sent.
        Assert.ThrowsAny<SocketException>(() => Send("GET", "/Config/DWConfig.xml"));
        _server.Restart();
        Assert.EndsWith("\r\n\r\n<cfg/>", Send("GET", "/Config/DWConfig.xml"));
    }

    [Fact]
    public void TheInstallFolderFallsBackToInstallDirThenTheBaseFolder()
    {
        File.Delete(Path.Combine(_device, Key + "InstlDir"));
        Write(Key + "InstallDir", @"\Application\Other");
        Write("Application/Other/Config/DWConfig.xml", "<other/>");
        Assert.EndsWith("\r\n\r\n<other/>", Send("GET", "/Config/DWConfig.xml"));

        // With the whole key gone, the folder argument \Base is expected to be used; the new
        // server needs another port because _server keeps its own.
        Directory.Delete(Path.Combine(_device, Key), true);
        Write("Base/Config/DWConfig.xml", "<base/>");
        dwHttpServer server = new dwHttpServer("http://localhost:" + ++_lastPort + "/", @"\Base");
        server.Start();
        Assert.EndsWith("\r\n\r\n<base/>", Send("GET", "/Config/DWConfig.xml", "", _lastPort));
        server.Stop();
    }

    [Fact]
    public void DotSegmentsStayUnderTheInstallFolder()
    {
        Write("Application/Install/Secret.txt", "inside");
        Write("Secret.txt", "outside");
        // Three .. segments would climb above the device root, yet the file under the install
        // folder is expected, so resolution must stop there.
        Assert.EndsWith("\r\n\r\ninside", Send("GET", "/Config/../../../Secret.txt"));
    }

    [Fact]
    public void RequestErrorsGiveTheirStatus()
    {
        // RAPI wraps the missing file's FileNotFoundException, an IOException, in a RAPIException,
        // and both cases here should answer 409.
        Assert.StartsWith("HTTP/1.1 409", Send("PUT", "/Config/Empty.xml"));
        Assert.StartsWith("HTTP/1.1 409", Send("DELETE", "/Config/Missing.xml"));
        string response = Send("PATCH", "/Config/DWConfig.xml");
        Assert.StartsWith("HTTP/1.1 501", response);
        Assert.Contains("Request not recognized", response);
    }

    [Fact]
    public void ExportAndImportWithoutTheirSourceAnswerError()
    {
        File.Delete(Path.Combine(_device, Config + "DWConfig.xml"));
        Assert.EndsWith("\r\n\r\nERROR", Send("GET", "/?export"));
        Assert.False(Directory.Exists(Path.Combine(_device, Stored)));

        Write(Config + "Profiles/A.xml", "<a/>");
        Assert.EndsWith("\r\n\r\nERROR", Send("GET", "/?import"));
        Assert.Equal("<a/>", Read(Config + "Profiles/A.xml"));
    }
}

public class ArgumentsTests
{
    [Fact]
    public void ParsesEachParameterForm()
    {
        // Covers -name value, --name=value and /name:value with quotes stripped; -quiet is
        // followed by another switch, so it gets true.
        Arguments arguments = new Arguments(new[] { "-port", "8090", "--log=yes", "/folder:\"\\My Folder\"", "-quiet", "-base", "C:\\Base" });
        Assert.Equal("8090", arguments["port"]);
        Assert.Equal("yes", arguments["log"]);
        Assert.Equal("\\My Folder", arguments["folder"]);
        Assert.Equal("true", arguments["quiet"]);
        Assert.Equal("C:\\Base", arguments["base"]);
    }
}
