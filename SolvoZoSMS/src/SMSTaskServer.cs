/*
 * Serves one local client at a time over a message-mode named pipe, reading newline-terminated
 * text commands and writing text replies. Listen loops through creating the pipe, waiting for a
 * connection and calling Process every 100 ms until the client disconnects or the server stops;
 * pipe creation failures are retried with a one-second pause up to a limit. Process sends
 * QUICKCHECK, CHECK, INSTALL and LASTUPDATE commands to UpdaterV2 and SMSManager. The reader and
 * writer fields are shared with the updater event handlers, which push STATUS, DOWNLOADCOMPLETE
 * and INSTALLCOMPLETE lines to the same client without a request. Dispose stops the loop and
 * cancels a pending wait for a client.
 */
using System.IO.Pipes;
using System.Security.Principal;
using SolvoZo.SMS.Data;
using SolvoZo.SMS.Error;
using SolvoZo.SMS.Update;

namespace SolvoZo.SMS
{
    public class SMSTaskServer : IDisposable
    {
        private readonly CancellationTokenSource cancel;
        private StreamReader reader;
        private StreamWriter writer;
        /// <summary>
        /// Updater kept from a CHECK that found updates, so that its status and download events
        /// keep reaching the client; Up_DownloadComplete disposes it and clears the field.
        /// </summary>
        private UpdaterV2 updater;
        /// <summary>
        /// Last STATUS line written, so that an identical repeat is not sent.
        /// </summary>
        private string lastStatusPacket;

        /// <summary>
        /// Cleared by Dispose and at the end of Listen; both loops in Listen test it.
        /// </summary>
        public bool Running { get; set; }

        public SMSTaskServer()
        {
            cancel = new CancellationTokenSource();
        }

        public async Task Listen()
        {
            Running = true;

            // Consecutive pipe creation failures; reset to 0 once a client connects.
            int errorCount = 0;
            
            while (Running)
            {
                var failed = false;
                try
                {
                    // Setup ACLs to allow logged in users to communicate.
                    var pipeSecurity = new PipeSecurity();

                    // Service gets full control
                    var systemRule = new PipeAccessRule(new SecurityIdentifier(WellKnownSidType.LocalSystemSid, null),
                        PipeAccessRights.FullControl,
                        System.Security.AccessControl.AccessControlType.Allow);
                    pipeSecurity.AddAccessRule(systemRule);

                    // Users group gets read/write but not create
                    var userRule = new PipeAccessRule(new SecurityIdentifier(WellKnownSidType.BuiltinUsersSid, null),
                        PipeAccessRights.ReadData | PipeAccessRights.WriteData | PipeAccessRights.ReadExtendedAttributes |
                        PipeAccessRights.WriteExtendedAttributes | PipeAccessRights.ReadAttributes |
                        PipeAccessRights.WriteAttributes
                        | PipeAccessRights.ReadPermissions | PipeAccessRights.Synchronize,
                        System.Security.AccessControl.AccessControlType.Allow);
                    pipeSecurity.AddAccessRule(userRule);

                    // The current user gets full control too
                    var ownerRule = new PipeAccessRule(WindowsIdentity.GetCurrent().User,
                        PipeAccessRights.FullControl,
                        System.Security.AccessControl.AccessControlType.Allow);
                    pipeSecurity.AddAccessRule(ownerRule);

                    // maxNumberOfServerInstances is 1, so only one instance of this pipe name
                    // exists and only one client is served at a time; in and out buffers are 1024
                    // bytes.
                    using (var pipeStream = NamedPipeServerStreamAcl.Create(
                               "SolvoZo_SMS_Pipe",
                               PipeDirection.InOut,
                               1,
                               PipeTransmissionMode.Message,
                               PipeOptions.Asynchronous, 1024, 1024, pipeSecurity))
                    {
                        // When Dispose cancels the token, this throws OperationCanceledException,
                        // which ends the outer loop.
                        await pipeStream.WaitForConnectionAsync(cancel.Token);

                        // Running is checked again because Dispose may have run during the wait.
                        if (Running && pipeStream.IsConnected)
                        {
                            errorCount = 0;

                            // A new reader and writer are made for each connection, and the event
                            // handlers write through whichever writer is current.
                            reader = new StreamReader(pipeStream);
                            writer = new StreamWriter(pipeStream);

                            while (Running && pipeStream.IsConnected)
                            {
                                try
                                {
                                    await Process();
                                }
                                catch (Exception e) when (e is FormatException || e is ArgumentException ||
                                                          e is IndexOutOfRangeException || e is OverflowException)
                                {
                                    Logger.Error(e, "SMSTaskServer.Error", "Invalid Command");
                                }
                                await Task.Delay(100);
                            }
                        }
                    }

                    // After a session ends, the loop stops if a stop was requested; otherwise it
                    // waits 100 ms and creates a fresh pipe.
                    if (cancel.IsCancellationRequested || !Running) break;

                    await Task.Delay(100);
                }
                catch (IOException e)
                {
                    Logger.Error(e, "SMSTaskServer.Error", "Error Creating Named Pipe");
                    failed = true;
                }
                catch (UnauthorizedAccessException e)
                {
                    Logger.Error(e, "SMSTaskServer.Error", "Error Creating Named Pipe");
                    failed = true;
                }
                catch (ObjectDisposedException e)
                {
                    // Logged as information only; this path does not count toward errorCount.
                    Logger.Information(e, "SMSTaskServer.Error", "Pipe Closed");
                }
                catch (OperationCanceledException)
                {
                    break;
                }

                // Only IO and access errors while creating or using the pipe count toward the
                // retry limit.
                if (!failed) continue;

                // Because the count is reset on each connection, the loop gives up after 11
                // failures in a row: failures 1 to 10 raise errorCount from 0 to 10, and the
                // eleventh sees 10 and breaks.
                if (errorCount >= 10)
                {
                    Logger.Warning("SMSTaskServer.Error", "Unable to create pipe. Too many retries.");
                    break;
                }

                errorCount++;
                await Task.Delay(1000);
            }

            // Left false after the loop ends, so callers can see that the server has stopped.
            Running = false;
        }

        private async Task Process()
        {
            // ReadLineAsync returns null at the end of the stream; null and empty lines are
            // ignored.
            var message = await reader.ReadLineAsync();
            if (string.IsNullOrEmpty(message)) return;

            Console.WriteLine(message);

            if (message.StartsWith("QUICKCHECK"))
            {
                // Substring(11) skips "QUICKCHECK" and one separator character. For example,
                // "QUICKCHECK <guid>;2.1.0" gives parts [<guid>, "2.1.0"].
                var parts = message.Substring(11).Split(';');
                var software = SMSManager.GetSoftwareInfo(Guid.Parse(parts[0]));
                Version version = Version.Parse(parts[1]);

                var updatePossible = await UpdaterV2.QuickCheck(software, version);

                // The reply is "True" or "False", from bool.ToString.
                await writer.WriteLineAsync(updatePossible.ToString());
                await writer.FlushAsync();
            }
            else if (message.StartsWith("CHECK"))
            {
                // Substring(6) skips "CHECK" and one separator character, leaving the GUID.
                var software = SMSManager.GetSoftwareInfo(Guid.Parse(message.Substring(6)));

                updater = new UpdaterV2(software);
                var updates = await updater.CheckForUpdates(true);

                await writer.WriteLineAsync(updates.ToString());
                await writer.FlushAsync();

                // When updates exist, the updater is kept in the field so that its events are
                // forwarded; Up_DownloadComplete later disposes it. Otherwise it is released at
                // once.
                if (updates)
                {
                    updater.StatusChanged += Up_StatusChanged;
                    updater.DownloadComplete += Up_DownloadComplete;
                }
                else
                {
                    updater.Dispose();
                    updater = null;
                }
            }
            else if (message.StartsWith("INSTALL"))
            {
                // Substring(8) skips "INSTALL" and one separator character.
                var software = SMSManager.GetSoftwareInfo(Guid.Parse(message.Substring(8)));

                // Acknowledges with "True" before installing; the result arrives later as a line
                // "INSTALLCOMPLETE=<done>;<restartRequired>".
                await writer.WriteLineAsync(true.ToString());
                await writer.FlushAsync();

                // Not awaited, so Process returns and the read loop goes on while the install
                // runs; the task writes its result through the writer field as it is when the
                // install ends.
                Task.Run(async () =>
                {
                    UpdaterV2? upd = new UpdaterV2(software);
                    try
                    {
                        upd.StatusChanged += Up_StatusChanged;
                        var done = await upd.DoInstall();
                        if (done)
                        {
                            // The last-updated time is recorded only when DoInstall returns true.
                            SMSManager.SetLastUpdated(software, DateTime.Now);
                        }

                        await writer.WriteLineAsync("INSTALLCOMPLETE=" + done + ";" + upd.RestartRequired);
                        await writer.FlushAsync();
                    }
                    finally
                    {
                        upd?.Dispose();
                    }
                });
            }
            else if (message.StartsWith("LASTUPDATE"))
            {
                var software = SMSManager.GetSoftwareInfo(Guid.Parse(message.Substring(11)));

                // "O" is the round-trip ISO 8601 format.
                await writer.WriteLineAsync(software.LastUpdated.ToString("O"));
                await writer.FlushAsync();
            }
        }

        /// <summary>
        /// Forwards updater progress as "STATUS=&lt;status&gt;;&lt;progress&gt;" and skips a packet
        /// identical to the last one sent; IOException from a client that has gone is ignored.
        /// </summary>
        private void Up_StatusChanged(object sender, UpdaterV2.StatusChangedEventArgs e)
        {
            try
            {
                var packet = "STATUS=" + e.Status + ";" + e.Progress;
                if (packet != lastStatusPacket)
                {
                    lastStatusPacket = packet;
                    writer.WriteLine(packet);
                    writer.Flush();
                }
            }
            catch (IOException)
            {
                //ignore
            }
        }

        /// <summary>
        /// Reports "DOWNLOADCOMPLETE=True" or "DOWNLOADCOMPLETE=False", then disposes the updater
        /// that CHECK kept and clears the field, which ends that CHECK session.
        /// </summary>
        private void Up_DownloadComplete(object sender, UpdaterV2.DownloadCompleteEventArgs e)
        {
            try
            {
                writer.WriteLine("DOWNLOADCOMPLETE=" + e.Successful);
                writer.Flush();
            }
            catch (IOException)
            {
                //ignore
            }

            updater.Dispose();
            updater = null;
        }

        /// <summary>
        /// Clears Running and cancels a pending WaitForConnectionAsync so that Listen exits; a
        /// connected session ends when its loop next checks Running.
        /// </summary>
        public void Dispose()
        {
            Running = false;
            cancel?.Cancel();
            cancel?.Dispose();
        }
    }
}
