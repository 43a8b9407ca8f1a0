using System.Runtime.InteropServices;

namespace Frontier.Launcher;

// The Win32 calls the window makes: a task dialog from the common controls (version 6, which
// app.manifest asks for) and the messages that change it while it's open.
internal static unsafe partial class Native
{
    [LibraryImport("user32.dll", EntryPoint = "SendMessageW")]
    public static partial nint SendMessage(nint window, uint message, nint wParam, nint lParam);

    [LibraryImport("comctl32.dll")]
    public static partial int TaskDialogIndirect(TaskDialogConfig* config, int* button, int* radioButton, int* verificationFlagChecked);

    // TASKDIALOG_BUTTON; commctrl.h packs the task dialog's structures to 1 byte.
    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    public struct TaskDialogButton
    {
        public int Id;
        public char* Text;
    }

    // TASKDIALOGCONFIG.
    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    public struct TaskDialogConfig
    {
        public uint Size;
        public nint Parent;
        public nint Instance;
        public uint Flags;
        public uint CommonButtons;
        public char* WindowTitle;
        public nint MainIcon;
        public char* MainInstruction;
        public char* Content;
        public uint ButtonCount;
        public TaskDialogButton* Buttons;
        public int DefaultButton;
        public uint RadioButtonCount;
        public TaskDialogButton* RadioButtons;
        public int DefaultRadioButton;
        public char* VerificationText;
        public char* ExpandedInformation;
        public char* ExpandedControlText;
        public char* CollapsedControlText;
        public nint FooterIcon;
        public char* Footer;
        public delegate* unmanaged<nint, uint, nint, nint, nint, int> Callback;
        public nint CallbackData;
        public uint Width;
    }
}
