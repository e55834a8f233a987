using System;
using System.Text;

namespace BravaTia.Shared.AgentScripts
{
    /// <summary>
    /// Makes the script a desktop agent runs for a shell step of an agent procedure: a Windows batch
    /// script that runs the command and hands back its exit code.
    /// </summary>
    public static class AgentScriptProvider
    {
        public static string CreateExecutionScript(string command)
        {
            if (command == null) throw new ArgumentNullException("command");

            var script = new StringBuilder();
            script.Append("@echo off\r\n");
            script.Append(command).Append("\r\n");
            script.Append("exit /b %ERRORLEVEL%\r\n");
            return script.ToString();
        }
    }

    /// <summary>
    /// Packs a script for the SCRIPT element of an agent message: UTF-8 text in Base64, so no
    /// character of the script can break the XML, for the agent to unpack.
    /// </summary>
    public static class AgentScriptEncryptor
    {
        public static string Encrypt(string script)
        {
            if (script == null) throw new ArgumentNullException("script");
            return Convert.ToBase64String(Encoding.UTF8.GetBytes(script));
        }
    }
}
