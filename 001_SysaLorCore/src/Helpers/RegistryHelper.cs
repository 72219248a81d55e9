using System;
using System.Diagnostics;

namespace SysaLor.Core.Helpers;

public static class RegistryHelper
{
    private const string TaskName = "SysaLor_AutoStart";

    /// <summary>
    /// Works through schtasks.exe rather than the registry.
    /// </summary>
    public static void SetAutoStart(bool enable)
    {
        try
        {
            string? executablePath = Process.GetCurrentProcess().MainModule?.FileName;
            // MainModule can be null; then the task is left unchanged.
            if (executablePath == null) return;

            if (enable)
            {
                // /create -> crea o sobreescribe si ya existe (/f forzado sin preguntar)
                // /sc onlogon -> trigger al hacer login
                // /rl HIGHEST -> ejecuta con privilegios de administrador (bypass UAC para el proceso padre)
                // /tr -> comando a ejecutar
                RunCmd($"/create /tn \"{TaskName}\" /tr \"\\\"{executablePath}\\\" --background\" /sc onlogon /rl HIGHEST /f");
            }
            else
            {
                // /delete /tn = eliminar la tarea
                RunCmd($"/delete /tn \"{TaskName}\" /f");
            }
        }
        catch (Exception ex)
        {
            Console.WriteLine($"Error al configurar autoarranque: {ex.Message}");
        }
    }

    public static bool IsAutoStartEnabled()
    {
        try
        {
            // Exit code 0 only shows that a task with this name exists, not that it is enabled or
            // points to this executable.
            return RunCmdWithResult($"/query /tn \"{TaskName}\"");
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// The exit code is ignored, so a refused create or delete passes without error.
    /// </summary>
    private static void RunCmd(string args)
    {
        var psi = new ProcessStartInfo("schtasks.exe", args)
        {
            CreateNoWindow = true,
            UseShellExecute = false
        };
        using var p = Process.Start(psi);
        p?.WaitForExit();
    }

    private static bool RunCmdWithResult(string args)
    {
        var psi = new ProcessStartInfo("schtasks.exe", args)
        {
            CreateNoWindow = true,
            UseShellExecute = false,
            RedirectStandardOutput = true,
            RedirectStandardError = true
        };
        using var p = Process.Start(psi);
        if (p == null) return false;
        p.WaitForExit();
        return p.ExitCode == 0;
    }
}
