/*
 * Starts the installer: applies the application configuration, then runs the setup window until it
 * closes.
 */
namespace ZalvaNex;

internal static class Program
{
    /// <summary>จุดเริ่มของตัวติดตั้ง ZalvaNex Studio</summary>
    [STAThread]
    private static void Main()
    {
        ApplicationConfiguration.Initialize();
        Application.Run(new SetupForm());
    }
}
