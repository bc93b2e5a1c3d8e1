/*
 * Maps HTTP request URLs onto files on a mobile device reached over a RAPI connection. GET and
 * POST return a device file, PUT writes one and DELETE removes one; a GET whose URL contains
 * "?import" or "?export" copies configuration between the install's Config folder and a fixed
 * stored folder on the device. Start queues a thread-pool loop that takes each request from the
 * listener and passes it to ProcessRequest, which dispatches on the HTTP method. Handlers connect
 * RAPI only when it is not already connected, resolve the device path through
 * GetPathFromHttpContext, and stage file transfers through numbered temp files in the process's
 * current directory. The loop ends when the listener throws; it then disconnects RAPI and raises
 * StatusChanged.
 */
using System;
using System.Windows.Forms;
using System.Net;
using System.Threading;
using OpenNETCF.Desktop.Communication;

using System.IO;
using System.Collections.Generic;
using System.Text;
using System.Text.RegularExpressions;
using dwcsrapihttpd.Logs;

namespace dwcsrapihttpd
{
    

    class dwHttpServer
    {
        /// <summary>
        /// Path fragments are joined by plain string concatenation, so each begins with a
        /// backslash. The stored-config folder is an absolute device path; the others are appended
        /// to the install path.
        /// </summary>
        const string _dwConfigFolder = "\\Config";
        const string _dwProfilesFolder = "\\Profiles";
        const string _dwConfigFile = "\\DWConfig.xml";
        const string _dwStartupConfigFile = "\\DWStartupConfig.xml";
        const string _dwStoredConfigFolder = "\\Application\\DataWedgeStoredConfig";
        // A simple, threaded HTTP server
        HttpListener _listener;
        /// <summary>
        /// Starts as the constructor argument and is overwritten by every GetPathFromHttpContext
        /// call. That call uses getDWInstallPath, which returns this same value when RAPI is not
        /// connected or no install directory is found in the registry.
        /// </summary>
        string _baseFolder;
        bool _shutdownInProgress;
        bool _running;
        RAPI _rapi;
        Logger _log;
        /// <summary>
        /// Only ever grows. GetTmpFilename uses it as the point where it starts probing for a free
        /// name.
        /// </summary>
        int _tmpCounter;
        bool _logEnabled;

        // Events
        public event ChangedEventHandler StatusChanged;


        // Constructor takes the URI prefix. For example
        // "http://localhost:8088/"
        public dwHttpServer(string uriPrefix, string baseFolder)
        {
            _listener = new HttpListener();
            _listener.Prefixes.Add(uriPrefix);
            _baseFolder = baseFolder;

            _shutdownInProgress = false;
            _running = false;
            _rapi = new RAPI();

            _log = new Logger();
            _tmpCounter = 0;
        }

        /// <summary>
        /// Raises StatusChanged with null EventArgs on the calling thread. When called from Start's
        /// loop, that is a thread-pool thread, so a Windows Forms handler has to marshal to the UI
        /// thread before touching controls.
        /// </summary>
        void setRunningState(bool state)
        {
            _running = state;
            if (StatusChanged != null)
                StatusChanged(this, null);
        }



        /// <summary>
        /// Only _listener.Start runs on the caller's thread; a failure there is logged and shown in
        /// a message box, and no loop is queued. _running becomes true only once the queued work
        /// item actually begins.
        /// </summary>
        public void Start()
        {
            try
            {
                _listener.Start();
                ThreadPool.QueueUserWorkItem((o) =>
                    {
                        setRunningState(true);
                        while (!_shutdownInProgress)
                        {
                            try
                            {
                                // GetContext blocks until a request arrives. ProcessRequest runs
                                // synchronously on this same thread, so the next request waits
                                // until the current one has been answered.
                                HttpListenerContext context = _listener.GetContext();
                                ProcessRequest(context);

                            }
                            catch (HttpListenerException e)
                            {
                                if (_logEnabled)
                                    _log.RecordMessage(e, Log.MessageType.Error);
                                break;       // this gets thrown when the listener is stopped
                            }
                            catch (InvalidOperationException e)
                            {
                                // Breaking here as well ends the loop whenever the listener
                                // refuses GetContext for this reason, so the loop does not retry
                                // forever.
                                if (_logEnabled)
                                    _log.RecordMessage(e, Log.MessageType.Error);
                                break;
                            }
                        }
                        // Runs after every exit from the loop, so the RAPI session ends with the
                        // loop and listeners see the server as stopped.
                        if (_rapi.Connected)
                        {
                            _rapi.Disconnect();
                        }
                        setRunningState(false);
                    });
            }
            catch (Exception ex)
            {
                if (_logEnabled)
                    _log.RecordMessage(ex, Log.MessageType.Error);

                MessageBox.Show(ex.Message, "Exception", MessageBoxButtons.OK);
            }
        }



        /// <summary>
        /// Errors from stopping the listener are ignored. Stopping also makes the loop's pending
        /// GetContext throw, and the loop's own exit path calls setRunningState(false) again, so
        /// StatusChanged can fire twice.
        /// </summary>
        public void Stop()
        {
            try
            {
                _listener.Stop();
            }
            catch (Exception)
            {

            }
            if (_rapi.Connected)
            {
                _rapi.Disconnect();
            }
            setRunningState(false);
        }

        /// <summary>
        /// Stops only the listener and leaves RAPI connected. The old loop ends when its GetContext
        /// throws; after a 100 ms pause, Start queues a new loop on the same listener.
        /// </summary>
        public void Restart()
        {
            try
            {
                _listener.Stop();
            }
            catch { }
            Thread.Sleep(100);
            Start();
        }

        public bool isRunning
        {
            get { return _running; }
        }

        /// <summary>
        /// Write-only; every logging site checks the flag before writing.
        /// </summary>
        public bool logEnabled
        {
            set { _logEnabled = value; }
        }






        void ProcessRequest(HttpListenerContext context)
        {
            try
            {
                // With no device present, every method gets 404 carrying this message, before any
                // dispatch happens.
                if (!_rapi.DevicePresent)
                {

                    SendStatus(context, 404, "Mobile device not connected");
                }
                else
                {
                    switch (context.Request.HttpMethod)
                    {
                        case ("GET"):
                            // RawUrl is searched as plain text, so "?import" anywhere in the URL,
                            // including inside a longer query word, selects import. It is tested
                            // before "?export".
                            if (context.Request.RawUrl.Contains("?import"))
                            {
                                ImportConfig(context);
                            }
                            else
                                if (context.Request.RawUrl.Contains("?export"))
                                {
                                    ExportConfig(context);
                                }
                                else
                                    SendResponseFromFile(context);
                            break;

                        // POST is served exactly like a plain GET; the request body is never read.
                        case ("POST"):
                            SendResponseFromFile(context);
                            break;

                        case ("PUT"):
                            // A PUT with no body or a failed copy to the device answers 409 with
                            // an empty body.
                            if (WritePutContentToFile(context))
                                SendStatus(context, 200, "");
                            else
                                SendStatus(context, 409, "");
                            break;

                        case ("DELETE"):
                            if (!_rapi.Connected)
                            {
                                _rapi.Connect(true);
                            }
                            // The path is resolved after the connect attempt because
                            // getDWInstallPath reads the install directory from the device only
                            // while connected.
                            string filePath = GetPathFromHttpContext(context);

                            if (_rapi.Connected)
                            {
                                try
                                {
                                    _rapi.DeleteDeviceFile(filePath);
                                    SendStatus(context, 200, "");
                                }
                                catch (Exception ex)
                                {
                                    SendStatus(context, 409, "");
                                    if (_logEnabled)
                                        _log.RecordMessage(ex, Log.MessageType.Error);
                                }
                            }
                            else
                                SendStatus(context, 409, "");
                            break;

                        default:
                            SendStatus(context, 501, "Request not recognized");
                            break;
                    }
                }
            }
            catch (Exception ex)
            {
                if (_logEnabled)
                    _log.RecordMessage(ex, Log.MessageType.Error);
                // Abort resets the connection without a status line, because part of the response
                // may already have been sent.
                context.Response.Abort();
            }
        }

        /// <summary>
        /// The body is built by Messages.FormatErrorMessageBody only when a description is given.
        /// With an empty description nothing is written, and closing the output stream sends the
        /// bare status.
        /// </summary>
        void SendStatus(HttpListenerContext context, int statusCode, string statusDesc)
        {
            context.Response.StatusCode = statusCode;
            if (statusDesc.Length > 0)
            {
                byte[] buf = System.Text.Encoding.UTF8.GetBytes(Messages.FormatErrorMessageBody(statusCode, statusDesc));
                context.Response.ContentLength64 = buf.Length;
                using (Stream s = context.Response.OutputStream)
                {
                    s.Write(buf, 0, buf.Length);
                    s.Close();
                }
            }
            context.Response.OutputStream.Close();
        }

        /// <summary>
        /// Same as SendStatus but sends the text as is. Import and export use it to report SUCCESS
        /// or ERROR in the body of a 200 response.
        /// </summary>
        void SendUnformattedStatus(HttpListenerContext context, int statusCode, string statusMsg)
        {
            context.Response.StatusCode = statusCode;
            if (statusMsg.Length > 0)
            {
                byte[] buf = System.Text.Encoding.UTF8.GetBytes(statusMsg);
                context.Response.ContentLength64 = buf.Length;
                using (Stream s = context.Response.OutputStream)
                {
                    s.Write(buf, 0, buf.Length);
                    s.Close();
                }
            }
            context.Response.OutputStream.Close();
        }


        string GetPathFromHttpContext(HttpListenerContext context)
        {
            string urlFile = context.Request.RawUrl;

            // Everything from the first '?' onward is dropped. RawUrl is not URL-decoded, so
            // percent escapes such as "%20" reach the device path unchanged.
            string[] urlParts = urlFile.Split("?".ToCharArray());

            _baseFolder = getDWInstallPath();

            // Example: "/Config/../Config/DWConfig.xml" becomes "\Config\..\Config\DWConfig.xml",
            // and collapsing yields "\Config\DWConfig.xml", which is appended to the install path.
            // The final replace also converts any forward slashes that came from the base folder.
            string relativePath = CollapseDotSegments(Regex.Replace(urlParts[0], @"\/", @"\"));

            string filePath = _baseFolder + relativePath;

            return Regex.Replace(filePath, @"\/", @"\");
        }

        /// <summary>
        /// Drops "." segments and lets ".." remove the previous segment, but never the first kept
        /// element, which is normally the empty string before a leading backslash. Example:
        /// "\..\..\a" keeps only "" and "a", giving "\a". A path with no leading separator, such as
        /// "..\a", gets an empty first element added, so the result is "\a".
        /// </summary>
        private static string CollapseDotSegments(string path)
        {
            List<string> kept = new List<string>();
            foreach (string segment in path.Split('\\'))
            {
                // Any non-empty segment made only of dots and spaces counts as a dot segment, so "
                // " and "." are dropped, and "..." also pops because it contains "..". Empty
                // segments from doubled backslashes are kept.
                if (segment.Length > 0 && segment.Trim(' ', '.').Length == 0)
                {
                    if (segment.Contains(".."))
                    {
                        if (kept.Count > 1)
                            kept.RemoveAt(kept.Count - 1);
                        else if (kept.Count == 0)
                            kept.Add("");
                    }
                    continue;
                }
                kept.Add(segment);
            }
            return string.Join("\\", kept);
        }



        /// <summary>
        /// Replies 409 when RAPI cannot connect and 404 when the device file is missing. Otherwise
        /// it copies the file to a local temp file, reads it fully into memory, sends it with its
        /// exact length and deletes the temp file.
        /// </summary>
        void SendResponseFromFile(HttpListenerContext context)
        {
            if (!_rapi.Connected)
            {
                _rapi.Connect(true);
            }

            string filePath = GetPathFromHttpContext(context);

            if (_logEnabled)
                _log.RecordMessage(filePath, Log.MessageType.Informational);

            if (!_rapi.Connected)
            {
                SendStatus(context, 409, "");
                if (_logEnabled)
                {
                    _log.RecordMessage("No RAPI connection", Log.MessageType.Informational);
                }
            }
            else
                if (!_rapi.DeviceFileExists(filePath))
                {
                    SendStatus(context, 404, "");
                    if (_logEnabled)
                    {
                        _log.RecordMessage(filePath + " - NotFound", Log.MessageType.Informational);
                    }
                }
                else
                {
                    // now we can send the file back!
                    context.Response.StatusCode = 200;
                 
                        // The name is taken before the try so the catch can delete the file.
                        // File.Delete does not throw when the copy never created it.
                        string tmpFilename = GetTmpFilename();
                    try
                    {
                        _rapi.CopyFileFromDevice(tmpFilename, filePath, true);

                        byte[] buf = System.IO.File.ReadAllBytes(tmpFilename);


                        context.Response.ContentLength64 = buf.Length;

                        using (Stream s = context.Response.OutputStream)
                        {
                            s.Write(buf, 0, buf.Length);
                            s.Close();
                        }
                        context.Response.OutputStream.Close();
                        System.IO.File.Delete(tmpFilename);
                    }
                    catch (RAPIException ex)
                    {
                        System.IO.File.Delete(tmpFilename);
                        // Status 200 was set earlier, but nothing has been sent yet, so this can
                        // still replace it with 404. Exceptions other than RAPIException reach
                        // ProcessRequest, which aborts the response.
                        SendStatus(context, 404, "");
                        if (_logEnabled)
                            _log.RecordMessage(ex, Log.MessageType.Error);

                    }
                }
        }







        /// <summary>
        /// Returns false without a request body. The body is spooled in full to a local temp file
        /// before the connection is checked, then copied to the device, overwriting any existing
        /// file. Exceptions during spooling are not caught here and reach ProcessRequest's abort.
        /// </summary>
        bool WritePutContentToFile(HttpListenerContext context)
        {
            if (!context.Request.HasEntityBody)
                return false;
            if (!_rapi.Connected)
            {
                _rapi.Connect(true);
            }

            string filePath = GetPathFromHttpContext(context);

            if (_logEnabled)
                _log.RecordMessage(filePath, Log.MessageType.Informational);

            string tmpFilename = GetTmpFilename();

            Stream input = context.Request.InputStream;

            using (Stream tmp = System.IO.File.Create(tmpFilename))
            {
                input.CopyTo(tmp);
            }

            try
            {
                // Connection failure is detected only now, after the upload has been read, so the
                // client still gets a 409 reply rather than a reset.
                if (!_rapi.Connected)
                {
                    input.Close();
                    System.IO.File.Delete(tmpFilename);
                    return false;
                }
                _rapi.CopyFileToDevice(tmpFilename, filePath, true);

                input.Close();
                System.IO.File.Delete(tmpFilename);
            }

            catch (Exception ex)
            {
                System.IO.File.Delete(tmpFilename);
                if (_logEnabled)
                    _log.RecordMessage(ex, Log.MessageType.Error);

                return false;
            }

            return true;
        }

        /// <summary>
        /// Reads the install directory from the device registry and tries the "InstlDir" value
        /// before "InstallDir". It returns the current _baseFolder when RAPI is not connected, the
        /// key is missing, or neither value exists.
        /// </summary>
        string getDWInstallPath()
        {
            if (!_rapi.Connected)
            {
                return _baseFolder;
            }
            CERegistryKey key = CERegistry.LocalMachine.OpenSubKey(@"\SOFTWARE\Apps\Motorola DataWedge");

            if (key != null)
            {
                string ret = (string)key.GetValue("InstlDir");
                // for some reason, different Symbol (and variants of) devices use a slightly
                // different key, so look for the other one!
                if (ret == null)
                {
                    ret = (string)key.GetValue("InstallDir");
                }

                key.Close();
                if (ret != null)
                {
                    return ret;
                }
            }
            return _baseFolder;
        }

        /// <summary>
        /// Returns a relative name, so it resolves against the process's current directory. It
        /// probes upward from the counter for a name not yet on disk, then moves the counter past
        /// it. Example: counter 0 with tmp0.tmp present and tmp1.tmp absent returns "tmp1.tmp" and
        /// leaves the counter at 2. The file itself is not created here.
        /// </summary>
        string GetTmpFilename()
        {

            string result = "tmp" + _tmpCounter + ".tmp";
            while (System.IO.File.Exists(result))
            {
                _tmpCounter++;
                result = "tmp" + _tmpCounter + ".tmp";
            }
            _tmpCounter++;

            return result;
        }







        /// <summary>
        /// Replaces the live configuration with the stored copy. No connection gives 409; every
        /// other outcome is a 200 whose body is SUCCESS or ERROR, so clients must check the body.
        /// ProcessRequest ignores the return value.
        /// </summary>
        bool ImportConfig(HttpListenerContext context)
        {
            bool ret = false;

            if (_logEnabled)
                _log.RecordMessage("Importing", Log.MessageType.Informational);

            if (!_rapi.Connected)
            {
                _rapi.Connect(true);
            }

            if (!_rapi.Connected)
            {
                SendStatus(context, 409, "");
                if (_logEnabled)
                {
                    _log.RecordMessage("No RAPI connection", Log.MessageType.Informational);
                }
                return ret;
            }
            else
            {
                string storedConfigPath = _dwStoredConfigFolder;
                string liveConfigPath = getDWInstallPath() + _dwConfigFolder;

                try
                {
                    string sourceFilePath;
                    string targetFilePath;
                    string fileName;

                    sourceFilePath = storedConfigPath + _dwConfigFile;

                    // Without a stored DWConfig.xml nothing is touched and the reply is ERROR.
                    if (_rapi.DeviceFileExists(sourceFilePath))
                    {

                        // First, delete profiles on target

                        FileList targetFileList = _rapi.EnumFiles(liveConfigPath + @"\Profiles\*.xml");

                        // Live profiles are deleted before the stored ones are copied, so a
                        // RAPIException partway through leaves the deletions and copies already
                        // done in place.
                        foreach (FileInformation fileInfo in targetFileList)
                        {
                            fileName = fileInfo.FileName;
                            targetFilePath = liveConfigPath + @"\Profiles\" + fileName;
                            _rapi.DeleteDeviceFile(targetFilePath);
                        }

                        // And then copy profiles

                        FileList sourceFileList = _rapi.EnumFiles(storedConfigPath + @"\Profiles\*.xml");

                        foreach (FileInformation fileInfo in sourceFileList)
                        {
                            fileName = fileInfo.FileName;
                            sourceFilePath = storedConfigPath + @"\Profiles\" + fileName;
                            targetFilePath = liveConfigPath + @"\Profiles\" + fileName;


                            _rapi.CopyFileOnDevice(sourceFilePath, targetFilePath, true);
                        }


                        // Overwrite DWConfig.xml

                        targetFilePath = liveConfigPath + _dwConfigFile;
                        sourceFilePath = storedConfigPath + _dwConfigFile;

                        _rapi.CopyFileOnDevice(sourceFilePath, targetFilePath, true);

                        // Success is marked before the optional startup file is copied. A
                        // RAPIException from that copy still turns the result into ERROR, and a
                        // missing stored startup file leaves the live one unchanged.
                        ret = true;

                        sourceFilePath = storedConfigPath + _dwStartupConfigFile;

                        if (_rapi.DeviceFileExists(sourceFilePath))
                        {
                            targetFilePath = liveConfigPath + _dwStartupConfigFile;
                            _rapi.CopyFileOnDevice(sourceFilePath, targetFilePath, true);
                        }
                    }
                }
                catch (RAPIException e)
                {
                    if (_logEnabled)
                        _log.RecordMessage(e, Log.MessageType.Error);
                    ret = false;
                }
            }

            if (ret)
                SendUnformattedStatus(context, 200, "SUCCESS");
            else
                SendUnformattedStatus(context, 200, "ERROR");

            return ret;
        }



        /// <summary>
        /// Mirrors ImportConfig in the other direction: it needs a live DWConfig.xml and creates
        /// the stored folder and its Profiles subfolder if they are absent. Replies use the same
        /// 409 and SUCCESS/ERROR scheme.
        /// </summary>
        bool ExportConfig(HttpListenerContext context)
        {
            bool ret = false;

            if (_logEnabled)
                _log.RecordMessage("Exporting", Log.MessageType.Informational);

            if (!_rapi.Connected)
            {
                _rapi.Connect(true);
            }

            if (!_rapi.Connected)
            {
                SendStatus(context, 409, "");
                if (_logEnabled)
                {
                    _log.RecordMessage("No RAPI connection", Log.MessageType.Informational);
                }
                return ret;
            }
            else
            {
                string storedConfigPath = _dwStoredConfigFolder;
                string liveConfigPath = getDWInstallPath() + _dwConfigFolder;
                string sourceFilePath;
                string targetFilePath;
                string fileName;
                bool createdDir = false;

                try
                {
                    sourceFilePath = liveConfigPath + _dwConfigFile;

                    // DeviceFileExists is also used below to test whether directories exist before
                    // creating them.
                    if (_rapi.DeviceFileExists(sourceFilePath))
                    {

                        // First, clear anything thats there
                        if (!_rapi.DeviceFileExists(storedConfigPath))
                        {
                            _rapi.CreateDeviceDirectory(storedConfigPath);
                        }
                        if (!_rapi.DeviceFileExists(storedConfigPath + _dwProfilesFolder))
                        {
                            _rapi.CreateDeviceDirectory(storedConfigPath + _dwProfilesFolder);
                            createdDir = true;
                        }

                        // A Profiles folder created just now is empty, so old stored profiles are
                        // cleared only when the folder already existed.
                        if (!createdDir)
                        {
                            FileList targetFileList = _rapi.EnumFiles(storedConfigPath + @"\Profiles\*.xml");

                            foreach (FileInformation fileInfo in targetFileList)
                            {
                                fileName = fileInfo.FileName;
                                targetFilePath = storedConfigPath + @"\Profiles\" + fileName;
                                _rapi.DeleteDeviceFile(targetFilePath);
                            }
                        }

                        // Copy DWConfig.xml

                        targetFilePath = storedConfigPath + _dwConfigFile;

                        _rapi.CopyFileOnDevice(sourceFilePath, targetFilePath, true);

                        // Now copy profiles

                        FileList sourceFileList = _rapi.EnumFiles(liveConfigPath + @"\Profiles\*.xml");

                        foreach (FileInformation fileInfo in sourceFileList)
                        {
                            fileName = fileInfo.FileName;
                            sourceFilePath = liveConfigPath + @"\Profiles\" + fileName;
                            targetFilePath = storedConfigPath + @"\Profiles\" + fileName;

                            _rapi.CopyFileOnDevice(sourceFilePath, targetFilePath, true);
                        }

                        ret = true;

                        sourceFilePath = liveConfigPath + _dwStartupConfigFile;
                        targetFilePath = storedConfigPath + _dwStartupConfigFile;
                        // The stored startup file is deleted before the live one is checked. A
                        // live config without a startup file therefore leaves none in the stored
                        // copy, unlike import, which keeps the target's file.
                        if (_rapi.DeviceFileExists(targetFilePath))
                        {
                           _rapi.DeleteDeviceFile(targetFilePath);
                        }
                        if (_rapi.DeviceFileExists(sourceFilePath))
                        {
                            _rapi.CopyFileOnDevice(sourceFilePath, targetFilePath, true);
                        }
                    }
                }
                catch (RAPIException e)
                {
                    if (_logEnabled)
                        _log.RecordMessage(e, Log.MessageType.Error);
                    ret = false;
                }
            }

            if (ret)
                SendUnformattedStatus(context, 200, "SUCCESS");
            else
                SendUnformattedStatus(context, 200, "ERROR");

            return ret;
        }


    }

    /// <summary>
    /// Signature of StatusChanged; setRunningState invokes it with null EventArgs.
    /// </summary>
    public delegate void ChangedEventHandler(object sender, EventArgs e);

}
