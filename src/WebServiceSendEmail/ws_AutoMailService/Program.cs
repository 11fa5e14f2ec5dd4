using System;
using System.Runtime.InteropServices;
using System.Threading;

/// <summary>
/// Starts the mail service and runs it until Ctrl+C or SIGTERM
/// </summary>
public class Program
{
    public static void Main()
    {
        EmailSender emailSender = new EmailSender();
        emailSender.load();

        ManualResetEvent stop = new ManualResetEvent(false);
        // Cancel keeps the runtime from ending the process, so stop_App still runs after the wait.
        Action<PosixSignalContext> onStop = context => { context.Cancel = true; stop.Set(); };
        using (PosixSignalRegistration.Create(PosixSignal.SIGINT, onStop))
        using (PosixSignalRegistration.Create(PosixSignal.SIGTERM, onStop))
        {
            // Blocks the main thread until the first SIGINT or SIGTERM.
            stop.WaitOne();
        }
        emailSender.stop_App();
    }
}
