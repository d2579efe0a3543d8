// Stand-in for the Windows API Code Pack's taskbar progress (Microsoft.WindowsAPICodePack.Taskbar):
// no registry serves that package and there is no Windows taskbar here, so each call the launcher
// makes is printed as one line instead.
using System;

namespace Microsoft.WindowsAPICodePack.Taskbar
{
    public enum TaskbarProgressBarState
    {
        Normal,
        Error
    }

    public class TaskbarManager
    {
        public static TaskbarManager Instance { get; } = new TaskbarManager();

        public void SetProgressState(TaskbarProgressBarState state, IntPtr windowHandle)
        {
            Console.WriteLine("Taskbar progress state: {0}", state);
        }

        public void SetProgressValue(int currentValue, int maximumValue, IntPtr windowHandle)
        {
            Console.WriteLine("Taskbar progress value: {0} of {1}", currentValue, maximumValue);
        }
    }
}
