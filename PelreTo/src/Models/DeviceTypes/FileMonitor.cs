/*
 * Treats a set of folders as a device. Files appearing in the result and query folders are read,
 * handed to the evaluator as messages and deleted, while outgoing evaluator messages are written
 * as files into the order folder. Run checks and arms the folders; the device counts as started
 * only when all three monitor flags hold, and an unset folder counts as ready. Files already
 * present are drained before the device reports connected. Watcher errors and a failed start both
 * go through DisconnectDevice, whose CloseConnection disarms both watchers and clears their flags
 * so Run can arm them again.
 */
using System.IO;
using PelreTo.Helpers.Logging;
using System.Threading;
using PelreTo.Enums.Logging;
using PelreTo.DatabaseLayer.Models;
using PelreTo.Models.AppEventArgs;

namespace PelreTo.Models.DeviceTypes;

/// <summary>
/// File monitoring device type that watches folders for file changes
/// </summary>
public class FileMonitor : DeviceBase
{
    /// <summary>
    /// Each flag is true when its folder is armed or left unset; Started requires all three.
    /// </summary>
    private bool _monitorResults = false;
    private bool _monitorQuery = false;
    private bool _monitorOrder = false;
    private readonly FileSystemWatcher _resultFolderWatcher = new();
    private readonly FileSystemWatcher _queryFolderWatcher = new();

    public FileMonitor(Analyzer analyzer) : base(analyzer)
    {

    }

    #region Properties
    private bool Started
    {
        get
        {
            return _monitorQuery && _monitorResults && _monitorOrder;
        }
    }
    #endregion
    public override void Run()
    {
        if (_status != ConnectionStatus.NotConnected)
        {
            // Device already active; no work to perform
            return;
        }

        SendLogMessage("Trying to connect file monitor device ...");
        // All three checks run even if an earlier one fails, so every missing folder is reported
        // in one pass.
        MonitorResultFolder();
        CheckOrderFolder();
        MonitorQueryFolder();
        if (Started)
        {
            // Files left from before the start are processed and removed, query folder first,
            // before listeners hear of the connection.
            ClearFolder(DeviceAnalyzer.QueryFolder);
            ClearFolder(DeviceAnalyzer.ResultFolder);
            ConnectDevice();
            VerboseLogger.Log(DeviceAnalyzer.Name,
                VerboseCategory.SessionLifecycle,
                $"File monitor started - Query: {DeviceAnalyzer.QueryFolder}, Result: {DeviceAnalyzer.ResultFolder}");
        }
        else
        {
            // Status is still NotConnected here, so this only disarms any watcher already set up
            // and resets the query and result flags. No disconnected event is raised.
            DisconnectDevice();
        }
    }

    protected override void CloseConnection()
    {
        DisconnectQueryFolderMonitor();
        DisconnectResultFolderMonitor();
        VerboseLogger.Log(DeviceAnalyzer.Name,
            VerboseCategory.SessionLifecycle, "File monitor stopped");
    }

    protected override void SendMessageToDevice(object sender, EvaluatorMessageEventArgs e)
    {
        string message = e.Message;
        // Example: with OrderFileName empty, e.FileName "abc" and extension "txt", the file is
        // abc.txt in OrderFolder. A set OrderFileName reuses one name, so each order overwrites
        // the previous file.
        var fileName = string.IsNullOrEmpty(DeviceAnalyzer.OrderFileName) ? e.FileName : DeviceAnalyzer.OrderFileName;
        fileName = fileName + "." + DeviceAnalyzer.OrderFileExtension;
        var path = Path.Combine(DeviceAnalyzer.OrderFolder, fileName);
        try
        {
            // A write failure is logged, not rethrown, so the evaluator that raised the message is
            // not interrupted.
            File.WriteAllText(path, message);
            VerboseLogger.Log(DeviceAnalyzer.Name, VerboseCategory.DataSending,
                $"Order file written: {fileName} ({message.Length} bytes)");
        }
        catch (Exception exception)
        {
            SendLogMessage($"Failed to write order file: {fileName} - {exception.Message}");
            VerboseLogger.Log(DeviceAnalyzer.Name, VerboseCategory.ErrorRecovery,
                $"Order file write failed: {path} - {exception.Message}");
        }
    }

    /// <summary>
    /// Check order folder settings, if it is valid set monitor order true
    /// </summary>
    private void CheckOrderFolder()
    {
        // A configured folder must exist. Nothing in this class clears this flag once it is true,
        // so later Run calls skip the check.
        if (!_monitorOrder && !string.IsNullOrEmpty(DeviceAnalyzer.OrderFolder))
        {
            if (Directory.Exists(DeviceAnalyzer.OrderFolder))
            {
                _monitorOrder = true;
                SendLogMessage("Order folder is ready...");
            }
            else
            {
                _monitorOrder = false;
                SendLogMessage("Can't find order folder: " + DeviceAnalyzer.OrderFolder);
            }
        }
        else if (!_monitorOrder)
        {
            // The folder is always unset here, so this sets the flag true: the order folder is
            // optional.
            _monitorOrder = string.IsNullOrEmpty(DeviceAnalyzer.OrderFolder);
        }
    }

    /// <summary>
    /// Watches the Client Query folder for new files
    /// </summary>
    private void MonitorQueryFolder()
    {
        if (!_monitorQuery && !string.IsNullOrEmpty(DeviceAnalyzer.QueryFolder))
        {
            if (Directory.Exists(DeviceAnalyzer.QueryFolder))
            {
                _queryFolderWatcher.Path = DeviceAnalyzer.QueryFolder;

                // Only Changed is handled, so a file is picked up when its name, contents or times
                // change. One write can raise several Changed events.
                _queryFolderWatcher.NotifyFilter = NotifyFilters.FileName | NotifyFilters.LastWrite | NotifyFilters.CreationTime;

                // Watch all files
                _queryFolderWatcher.Filter = "*.*";
                _queryFolderWatcher.EnableRaisingEvents = true;

                // Handlers are added on every arming. DisconnectQueryFolderMonitor removes them,
                // which keeps a restart from attaching them twice.
                _queryFolderWatcher.Changed += new FileSystemEventHandler(QueryFolderWatcher_Changed);
                _queryFolderWatcher.Error += new ErrorEventHandler(QueryFolderWatcher_Error);

                _monitorQuery = true;
                SendLogMessage("Monitoring query folder...");
            }
            else
            {
                _monitorQuery = false;
                SendLogMessage("Can't find query folder: " + DeviceAnalyzer.QueryFolder);
            }
        }
        else if (!_monitorQuery)
        {
            // The folder is always unset here, so the flag becomes true and the query folder is
            // optional.
            _monitorQuery = string.IsNullOrEmpty(DeviceAnalyzer.QueryFolder);
        }
    }

    /// <summary>
    /// Watches the Results folder for new files
    /// </summary>
    private void MonitorResultFolder()
    {
        if (!_monitorResults && !string.IsNullOrEmpty(DeviceAnalyzer.ResultFolder))
        {
            if (Directory.Exists(DeviceAnalyzer.ResultFolder))
            {
                _resultFolderWatcher.Path = DeviceAnalyzer.ResultFolder;

                _resultFolderWatcher.NotifyFilter = NotifyFilters.FileName | NotifyFilters.LastWrite | NotifyFilters.CreationTime;

                // Watch all files
                _resultFolderWatcher.Filter = "*.*";

                // As with the query watcher, these handlers are removed in
                // DisconnectResultFolderMonitor, so a restart does not attach them twice.
                _resultFolderWatcher.Changed += new FileSystemEventHandler(ResultFolderWatcher_Changed);
                _resultFolderWatcher.Error += new ErrorEventHandler(ResultFolderWatcher_Error);
                _resultFolderWatcher.EnableRaisingEvents = true;

                _monitorResults = true;
                SendLogMessage("Monitoring result folder...");
            }
            else
            {
                _monitorResults = false;
                SendLogMessage("Can't find result folder: " + DeviceAnalyzer.ResultFolder);
            }
        }
        else if (!_monitorResults)
        {
            // The folder is always unset here, so the flag becomes true and the result folder is
            // optional.
            _monitorResults = string.IsNullOrEmpty(DeviceAnalyzer.ResultFolder);
        }
    }

    /// <summary>
    /// Error handling for FileSystemWatcher
    /// </summary>
    /// <param name="sender"></param>
    /// <param name="e"></param>
    private void QueryFolderWatcher_Error(object sender, ErrorEventArgs e)
    {
        var exception = e.GetException();
        var errorMessage = exception?.Message ?? "Unknown error";

        // A watcher error, such as a buffer overflow or a lost folder, disconnects the device, so
        // the status goes back to NotConnected and a later Run can start the watchers again.
        DisconnectDevice();
        SendLogMessage("Query folder monitor error: " + errorMessage);
        VerboseLogger.Log(DeviceAnalyzer.Name, VerboseCategory.ErrorRecovery,
            $"Query folder watcher error: {errorMessage}");
    }

    /// <summary>
    /// Error handling for FileSystemWatcher
    /// </summary>
    /// <param name="sender"></param>
    /// <param name="e"></param>
    private void ResultFolderWatcher_Error(object sender, ErrorEventArgs e)
    {
        var exception = e.GetException();
        var errorMessage = exception?.Message ?? "Unknown error";

        // As for the query watcher, disconnecting first returns the device to NotConnected before
        // the error is logged.
        DisconnectDevice();
        SendLogMessage("Result folder monitor error: " + errorMessage);
        VerboseLogger.Log(DeviceAnalyzer.Name, VerboseCategory.ErrorRecovery,
            $"Result folder watcher error: {errorMessage}");
    }

    private void DisconnectResultFolderMonitor()
    {
        // Clearing the flag makes Started false and lets MonitorResultFolder arm the watcher again
        // on the next Run.
        _monitorResults = false;
        _resultFolderWatcher.EnableRaisingEvents = false;
        try
        {
            _resultFolderWatcher.Changed -= ResultFolderWatcher_Changed;
        }
        catch (Exception)
        {

        }
        try
        {
            _resultFolderWatcher.Error -= ResultFolderWatcher_Error;
        }
        catch (Exception)
        {

        }
    }

    private void DisconnectQueryFolderMonitor()
    {
        // Clearing the flag makes Started false and lets MonitorQueryFolder arm the watcher again
        // on the next Run.
        _monitorQuery = false;
        _queryFolderWatcher.EnableRaisingEvents = false;
        try
        {
            _queryFolderWatcher.Changed -= QueryFolderWatcher_Changed;
        }
        catch (Exception)
        {

        }
        try
        {
            _queryFolderWatcher.Error -= QueryFolderWatcher_Error;
        }
        catch (Exception)
        {

        }
    }
    
    private void ClearFolder(string path)
    {
        try
        {
            DirectoryInfo directoryInfo = new(path);
            // Each file is read whole, passed to the evaluator and deleted, with a 500 ms pause
            // after each. An exception on any file, or on the path itself, ends the loop for that
            // folder, is only logged and leaves later files in place.
            foreach (FileInfo file in directoryInfo.GetFiles())
            {
                string fileContent = File.ReadAllText(file.FullName);
                DeviceEvaluator.GetMessage(fileContent);
                file.Delete();
                Thread.Sleep(500);
            }
        }
        catch (Exception exception)
        {
            SendLogMessage($"Failed to process file in '{path}': {exception.Message}");
            VerboseLogger.Log(DeviceAnalyzer.Name, VerboseCategory.ErrorRecovery,
                $"ClearFolder failed for '{path}': {exception.Message}");
        }
    }

    /// <summary>
    /// Query folder event listener
    /// </summary>
    /// <param name="sender"></param>
    /// <param name="ev"></param>
    private void QueryFolderWatcher_Changed(object sender, FileSystemEventArgs ev)
    {
        if (Started)
        {
            // The existence check skips events for files already deleted, such as repeat Changed
            // events after the first one processed the file.
            if (Path.GetFileName(ev.FullPath) != string.Empty && File.Exists(ev.FullPath))
            {
                VerboseLogger.Log(DeviceAnalyzer.Name, VerboseCategory.DataReceived,
                    $"Query file detected: {ev.Name}");
                try
                {
                    // A read or delete failure is logged and the file stays, so a later Changed
                    // event for it can try again.
                    string fileContent = File.ReadAllText(ev.FullPath);
                    DeviceEvaluator.GetMessage(fileContent);
                    File.Delete(ev.FullPath);
                }
                catch (Exception exception)
                {
                    SendLogMessage($"Failed to process query file '{ev.FullPath}': {exception.Message}");
                    VerboseLogger.Log(DeviceAnalyzer.Name, VerboseCategory.ErrorRecovery,
                        $"Query file processing failed for '{ev.FullPath}': {exception.Message}");
                }
            }
        }
        else
        {
            // Events arriving while any flag is false are only logged. The file stays for
            // ClearFolder on the next successful Run.
            SendLogMessage("Client is not connected, can't send query now...");
        }
    }

    /// <summary>
    /// File system watcher change event for result folder
    /// </summary>
    /// <param name="sender"></param>
    /// <param name="e"></param>
    private void ResultFolderWatcher_Changed(object sender, FileSystemEventArgs e)
    {
        if (Started)
        {
            // Same path as the query handler; result and query files both go to GetMessage.
            if (Path.GetFileName(e.FullPath) != string.Empty && File.Exists(e.FullPath))
            {
                VerboseLogger.Log(DeviceAnalyzer.Name, VerboseCategory.DataReceived,
                    $"Result file detected: {e.Name}");
                try
                {
                    string fileContent = File.ReadAllText(e.FullPath);
                    DeviceEvaluator.GetMessage(fileContent);
                    File.Delete(e.FullPath);
                }
                catch (Exception exception)
                {
                    SendLogMessage($"Failed to process result file '{e.FullPath}': {exception.Message}");
                    VerboseLogger.Log(DeviceAnalyzer.Name, VerboseCategory.ErrorRecovery,
                        $"Result file processing failed for '{e.FullPath}': {exception.Message}");
                }
            }
        }
        else
        {
            SendLogMessage("Client is not connected, can't send results now...");
        }
    }
}
