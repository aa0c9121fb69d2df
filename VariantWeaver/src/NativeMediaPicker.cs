/*
 * Browse checks the platform and then starts a background STA thread that runs Show and reports
 * its outcome through a TaskCompletionSource. Show zeroes an unmanaged UTF-16 buffer, fills an
 * OpenFileName record with a filter and title chosen by kind, and calls GetOpenFileNameW. A chosen
 * path is read back from that buffer. A cancel is told apart from a failure by
 * CommDlgExtendedError returning 0. The buffer is freed whichever way Show leaves.
 */
using System;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;
namespace VariantWeaver;

/// <summary>
/// The Windows "Open file" dialog, shown on its own thread so the game keeps drawing. The task ends with the chosen
/// full path, "" when the player cancels, or a fault when the dialog can't be shown (for example off Windows).
/// </summary>
internal static class NativeMediaPicker
{
    internal static Task<string> Browse(string kind)
    {
        // RunContinuationsAsynchronously stops code awaiting this task from running on the dialog
        // thread when SetResult or SetException is called there.
        var result = new TaskCompletionSource<string>(TaskCreationOptions.RunContinuationsAsynchronously);
        if (!OperatingSystem.IsWindows())
        {
            result.SetException(new PlatformNotSupportedException("The system file browser is available on Windows."));
            return result.Task;
        }
        var thread = new Thread(() =>
        {
            try { result.SetResult(Show(kind)); }
            catch (Exception error) { result.SetException(error); }
        }) { IsBackground = true, Name = "WeaverEditor file browser" };
        // The common dialogs are COM-based and must be shown from a single-threaded apartment, so
        // the thread is set to STA before it starts.
        thread.SetApartmentState(ApartmentState.STA);
        thread.Start();
        return result.Task;
    }

    /// <summary>
    /// Each filter is a description and a pattern list, each ended by \0, and the list ends with
    /// one more \0. Every kind gets "All files" second, so filterIndex 1 selects the kind's own
    /// filter. A null or unknown kind falls to the combined media filter.
    /// </summary>
    private static string Filter(string kind) => kind switch
    {
        "Image" => "Images (*.png;*.jpg;*.jpeg)\0*.png;*.jpg;*.jpeg\0",
        "Audio" => "Audio (*.mp3;*.ogg;*.wav)\0*.mp3;*.ogg;*.wav\0",
        "Package" => "Content packages (*.zip)\0*.zip\0",
        _ => "Media (*.png;*.jpg;*.jpeg;*.mp3;*.ogg;*.wav)\0*.png;*.jpg;*.jpeg;*.mp3;*.ogg;*.wav\0"
    } + "All files (*.*)\0*.*\0\0";

    private static string Show(string kind)
    {
        const int characters = 4096;
        // maxFile counts characters, so 4096 UTF-16 characters need 8192 bytes.
        IntPtr buffer = Marshal.AllocHGlobal(characters * 2);
        try
        {
            // Zeroing makes the first character \0, so the dialog opens with no file name filled
            // in.
            Marshal.Copy(new byte[characters * 2], 0, buffer, characters * 2);
            // The title follows from kind: "Package" gives "Choose a content package" and null
            // gives "Choose a media file".
            var dialog = new OpenFileName
            {
                structSize = Marshal.SizeOf<OpenFileName>(), filter = Filter(kind), filterIndex = 1, file = buffer, maxFile = characters,
                title = "Choose a " + (kind == "Package" ? "content package" : (kind ?? "media").ToLowerInvariant() + " file"),
                flags = 0x00080000 | 0x00001000 | 0x00000800 | 0x00000008 // explorer, file must exist, path must exist, keep working folder
            };
            // The chosen path is read up to the first \0 in the buffer.
            if (GetOpenFileNameW(ref dialog)) return Marshal.PtrToStringUni(buffer) ?? "";
            // A cancel leaves the extended error at 0 and returns "". Any other code becomes an
            // exception, which Browse passes on as the task's fault.
            int error = CommDlgExtendedError();
            if (error != 0) throw new InvalidOperationException("The file browser failed (code " + error + ").");
            return "";
        }
        finally { Marshal.FreeHGlobal(buffer); }
    }

    /// <summary>
    /// Sequential layout with CharSet.Unicode makes the string fields marshal as wide-character
    /// pointers. The fields must stay in exactly this order for the record to match what
    /// GetOpenFileNameW reads.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct OpenFileName
    {
        public int structSize; public IntPtr owner, instance; public string filter; public IntPtr customFilter; public int maxCustomFilter, filterIndex;
        public IntPtr file; public int maxFile; public IntPtr fileTitle; public int maxFileTitle; public string initialDirectory, title; public int flags;
        public short fileOffset, fileExtension; public string defaultExtension; public IntPtr customData, hook, templateName, reserved; public int reservedNumber, flagsEx;
    }

    [DllImport("comdlg32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern bool GetOpenFileNameW(ref OpenFileName dialog);

    [DllImport("comdlg32.dll")]
    private static extern int CommDlgExtendedError();
}
