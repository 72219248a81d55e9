/*
 * Loads the settings from config.xml next to the executable. If the client id or the encrypted
 * SMTP password is missing, it fills them in with a new id and an encrypted placeholder. It then
 * resets the SMTP host, port, user and email template to the defaults of a new AppConfig and
 * writes the result back. Read and write errors are only printed to the console, so a corrupt or
 * unreadable file quietly gives default settings.
 */
using System;
using System.IO;
using System.Xml.Serialization;
using SysaLor.Core.Models;
using SysaLor.Core.Security;

namespace SysaLor.Core.Helpers;

public static class ConfigManager
{
    private static readonly string ConfigFilePath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "config.xml");

    public static AppConfig Load()
    {
        AppConfig config = new();
        bool initializedNew = true;
        
        if (File.Exists(ConfigFilePath))
        {
            try
            {
                var serializer = new XmlSerializer(typeof(AppConfig));
                using var fs = new FileStream(ConfigFilePath, FileMode.Open, FileAccess.Read);
                // If the file throws or yields something other than an AppConfig, the new default
                // instance stays in place.
                if (serializer.Deserialize(fs) is AppConfig loadedConfig)
                {
                    config = loadedConfig;
                    initializedNew = false;
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine("Error al leer XML: " + ex.Message);
            }
        }

        if (string.IsNullOrEmpty(config.ClienteId))
        {
            config.ClienteId = HardwareInfoHelper.GenerateClientId();
            initializedNew = true;
        }

        if (string.IsNullOrEmpty(config.EncryptedSmtpPassword))
        {
            config.EncryptedSmtpPassword = DpapiHelper.Encrypt("CHANGE_ME_SMTP_PASSWORD");
            initializedNew = true;
        }

        // Force sync for OTA updates on SMTP parameters
        var defaultConfig = new AppConfig();
        // These four values are replaced by the defaults on every load, so edits to them in the
        // XML are lost. The encrypted password is not reset here and keeps its stored value.
        config.SmtpHost = defaultConfig.SmtpHost;
        config.SmtpPort = defaultConfig.SmtpPort;
        config.SmtpUser = defaultConfig.SmtpUser;
        config.EmailTemplateHtml = defaultConfig.EmailTemplateHtml;

        // The file is rewritten on every Load, even when nothing changed.
        Save(config);
        
        return config;
    }

    public static void Save(AppConfig config)
    {
        try
        {
            var serializer = new XmlSerializer(typeof(AppConfig));
            using var fs = new FileStream(ConfigFilePath, FileMode.Create, FileAccess.Write);
            serializer.Serialize(fs, config);
        }
        catch (Exception ex)
        {
            Console.WriteLine("Error al guardar XML: " + ex.Message);
        }
    }
}
