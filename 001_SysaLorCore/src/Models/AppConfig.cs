/*
 * Holds the application's persisted settings as mutable properties with defaults, so a new
 * AppConfig is usable before any saved values are applied. It groups SQL Server connection data,
 * cloud upload switches, schedule, mail notification and retention settings. It also owns a list
 * of FolderBackupConfig entries and one DailyBackupState. FolderBackupConfig raises
 * PropertyChanged only when a value actually changes. DailyBackupState keeps per-step completion
 * flags for the day and the zip files those steps produced.
 */
using System;
using System.Collections.Generic;

namespace SysaLor.Core.Models
{
    public class AppConfig
    {
        /// <summary>
        /// Verbatim string, so the backslash is literal.
        /// </summary>
        public string LocalBackupPath { get; set; } = @"C:\SysaLor_Backups";
        public bool UploadSqlToGoogleDrive { get; set; }
        public bool UploadSqlToOneDrive { get; set; }
        public bool EnableSchedule { get; set; }
        public bool RunOnStartup { get; set; }
        
        // Configuraciones SQL Server
        public string SqlServerName { get; set; } = @"localhost\SQLEXPRESS";
        public bool UseWindowsAuthentication { get; set; } = true;
        public string SqlUsername { get; set; } = "sa";
        /// <summary>
        /// Empty means no password is stored. DpapiHelper.Decrypt returns an empty string for empty
        /// input without attempting decryption.
        /// </summary>
        public string EncryptedSqlPassword { get; set; } = string.Empty;
        
        // Cuentas conectadas a las Nubes
        public string OneDriveLinkedAccount { get; set; } = string.Empty;
        public string GoogleDriveLinkedAccount { get; set; } = string.Empty;

        // Selección de bases de datos
        public List<string> SelectedSqlDatabases { get; set; } = new List<string>();

        // Programación visual de lunes a viernes
        public string ScheduleDays { get; set; } = "Lun,Mar,Mie,Jue,Vie";
        /// <summary>
        /// Time of day as 24-hour text, for example "13:00" for 1 p.m. It pairs with ScheduleDays,
        /// whose default lists comma-separated day abbreviations with no spaces. Neither format is
        /// checked here.
        /// </summary>
        public string ScheduleTime { get; set; } = "13:00";
        
        // Registro histórico del último respaldo
        public string LastBackupDate { get; set; } = string.Empty;
        /// <summary>
        /// Like LastBackupDate, it is plain text that stays empty until a date is written.
        /// </summary>
        public string FechaUltimoRespaldo { get; set; } = string.Empty;

        // Datos de Empresa para Correos de Notificación
        public string ClienteId { get; set; } = string.Empty; // No. Cliente
        public string EmpresaNombre { get; set; } = string.Empty;
        public string EmpresaTelefono { get; set; } = string.Empty;
        public string EmpresaEmail { get; set; } = string.Empty;
        public string NoCliente { get; set; } = string.Empty;

        // Servidor SMTP Hostinger
        public string SmtpHost { get; set; } = "smtp.hostinger.com";
        /// <summary>
        /// 465 is the conventional port for SMTP over implicit TLS.
        /// </summary>
        public int SmtpPort { get; set; } = 465;
        public string SmtpUser { get; set; } = "soporte@respaldos-soporte.example";
        /// <summary>
        /// Follows the same empty-value rule as EncryptedSqlPassword when passed to
        /// DpapiHelper.Decrypt.
        /// </summary>
        public string EncryptedSmtpPassword { get; set; } = string.Empty;
        public string NotificationEmails { get; set; } = string.Empty;

        // Reporte detallado
        public string EmailTemplateHtml { get; set; } = "<!DOCTYPE html><html><body><h2>+QRespaldos</h2><p>{MESSAGE}</p><br/>(BackupResult)</body></html>";
        public bool DetailedEmailReport { get; set; } = true;
        /// <summary>
        /// Set to local time at construction, so a new instance, or a deserialized one without this
        /// value, starts at its creation time.
        /// </summary>
        public DateTime LastErrorCheckTime { get; set; } = DateTime.Now;

        // Retención de archivos locales (días)
        public int RetentionDays { get; set; } = 3;

        // Carpetas personalizadas para respaldar (Incluye soporte incremental y perfil SQL Data)
        public List<FolderBackupConfig> FolderBackups { get; set; } = new List<FolderBackupConfig>();

        // Estado de sesión del perfil de respaldo del día para no repetir pasos completados
        public DailyBackupState CurrentState { get; set; } = new DailyBackupState();
    }

    /// <summary>
    /// One folder to back up, with its own cloud targets and incremental flag. It implements
    /// INotifyPropertyChanged so bound views see edits.
    /// </summary>
    public class FolderBackupConfig : System.ComponentModel.INotifyPropertyChanged
    {
        private string _sourcePath = string.Empty;
        private bool _isSqlDataFolder;
        private bool _uploadToGoogleDrive;
        private bool _uploadToOneDrive;
        private bool _isIncremental;

        public string SourcePath
        {
            get => _sourcePath;
            // The inequality check means assigning the current value raises no event. Every setter
            // in this class follows the same pattern.
            set { if (_sourcePath != value) { _sourcePath = value; OnPropertyChanged(nameof(SourcePath)); } }
        }

        public bool IsSqlDataFolder
        {
            get => _isSqlDataFolder;
            set { if (_isSqlDataFolder != value) { _isSqlDataFolder = value; OnPropertyChanged(nameof(IsSqlDataFolder)); } }
        }

        public bool UploadToGoogleDrive
        {
            get => _uploadToGoogleDrive;
            set { if (_uploadToGoogleDrive != value) { _uploadToGoogleDrive = value; OnPropertyChanged(nameof(UploadToGoogleDrive)); } }
        }

        public bool UploadToOneDrive
        {
            get => _uploadToOneDrive;
            set { if (_uploadToOneDrive != value) { _uploadToOneDrive = value; OnPropertyChanged(nameof(UploadToOneDrive)); } }
        }

        public bool IsIncremental
        {
            get => _isIncremental;
            set { if (_isIncremental != value) { _isIncremental = value; OnPropertyChanged(nameof(IsIncremental)); } }
        }

        public event System.ComponentModel.PropertyChangedEventHandler? PropertyChanged;
        /// <summary>
        /// Setters pass nameof explicitly, so CallerMemberName supplies the name only when the
        /// caller omits it.
        /// </summary>
        protected virtual void OnPropertyChanged([System.Runtime.CompilerServices.CallerMemberName] string? propertyName = null)
        {
            // The null-conditional invoke reads the event once and does nothing when there are no
            // subscribers.
            PropertyChanged?.Invoke(this, new System.ComponentModel.PropertyChangedEventArgs(propertyName));
        }
    }

    /// <summary>
    /// Progress record for one day's run. It has three SQL step flags and three folder step flags,
    /// all starting false.
    /// </summary>
    public class DailyBackupState
    {
        /// <summary>
        /// Date and StartTime are free text, and their format is set by whoever writes them.
        /// </summary>
        public string Date { get; set; } = string.Empty;
        public string StartTime { get; set; } = string.Empty;
        
        public bool SqlLocalBackupDone { get; set; }
        public bool SqlOneDriveUploadDone { get; set; }
        public bool SqlGoogleDriveUploadDone { get; set; }
        
        public bool FoldersLocalBackupDone { get; set; }
        public bool FoldersOneDriveUploadDone { get; set; }
        public bool FoldersGoogleDriveUploadDone { get; set; }

        /// <summary>
        /// Both lists start empty rather than null on a new instance.
        /// </summary>
        public List<string> LocalSqlZips { get; set; } = new List<string>();
        public List<string> LocalFolderZips { get; set; } = new List<string>();
    }
}
