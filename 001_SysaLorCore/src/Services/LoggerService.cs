/*
 * Appends one LogEntry per call to the current day's file as a bare XML fragment followed by a
 * newline, so each file is a run of root-less elements rather than one document. ReadLogs parses
 * that run back in fragment mode. Reads and writes share the same lock, so within this process a
 * read never sees a half-written entry. Both paths catch their own errors and only print them to
 * the console.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Xml;
using System.Xml.Serialization;
using SysaLor.Core.Models;

namespace SysaLor.Core.Services
{
    /// <summary>
    /// Bitácora del programa: un archivo por día en la carpeta Logs junto al ejecutable, con una
    /// entrada LogEntry en XML por cada llamada. Un fallo al escribir nunca llega al llamador.
    /// </summary>
    public static class LoggerService
    {
        private static readonly string LogFolder = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Logs");
        private static readonly XmlSerializer Serializer = new XmlSerializer(typeof(LogEntry));
        /// <summary>
        /// An empty namespace list keeps the serializer from adding xmlns:xsi and xmlns:xsd
        /// attributes to every entry.
        /// </summary>
        private static readonly XmlSerializerNamespaces NoNamespaces = new XmlSerializerNamespaces(new[] { XmlQualifiedName.Empty });
        /// <summary>
        /// The XML declaration and the UTF-8 byte order mark are left out because each append would
        /// otherwise put another declaration or mark mid-file, which the fragment reader cannot
        /// parse.
        /// </summary>
        private static readonly XmlWriterSettings WriterSettings = new XmlWriterSettings { OmitXmlDeclaration = true, Encoding = new UTF8Encoding(false) };
        private static readonly object _lock = new object();

        public static void LogInfo(string message)
        {
            WriteEntry("Success", message);
        }

        public static void LogError(string message)
        {
            WriteEntry("Issue", message);
        }

        public static void LogError(string message, Exception ex)
        {
            // Only ex.Message is kept; the stack trace and inner exceptions are not written.
            WriteEntry("Issue", $"{message}: {ex.Message}");
        }

        /// <summary>
        /// Devuelve las entradas del día indicado; ninguna si ese día no tiene archivo.
        /// </summary>
        public static List<LogEntry> ReadLogs(DateTime date)
        {
            var entries = new List<LogEntry>();
            string path = GetLogPath(date);
            lock (_lock)
            {
                // A day with no file yields the empty list rather than an error.
                if (!File.Exists(path)) return entries;
                try
                {
                    using var reader = XmlReader.Create(path, new XmlReaderSettings { ConformanceLevel = ConformanceLevel.Fragment });
                    reader.MoveToContent();
                    // MoveToContent skips the newline written after each entry; at end of file
                    // IsStartElement is false and the loop ends.
                    while (reader.IsStartElement("LogEntry"))
                    {
                        if (Serializer.Deserialize(reader) is LogEntry entry) entries.Add(entry);
                        reader.MoveToContent();
                    }
                }
                catch (Exception ex)
                {
                    // A malformed entry stops the read, so entries parsed before it are still
                    // returned and any after it are lost.
                    Console.WriteLine("Error al leer la bitácora: " + ex.Message);
                }
            }
            return entries;
        }

        private static void WriteEntry(string status, string description)
        {
            var entry = new LogEntry { Status = status, Description = description };
            try
            {
                lock (_lock)
                {
                    Directory.CreateDirectory(LogFolder);
                    // FileShare.Read lets a reader open the file while it is being appended, and
                    // the current date at write time picks the file.
                    using var stream = new FileStream(GetLogPath(DateTime.Now), FileMode.Append, FileAccess.Write, FileShare.Read);
                    using (var writer = XmlWriter.Create(stream, WriterSettings))
                    {
                        Serializer.Serialize(writer, entry, NoNamespaces);
                    }
                    // CloseOutput is left at its default false, so disposing the writer flushes
                    // the entry into the stream but keeps the stream open for this separator.
                    stream.WriteByte((byte)'\n');
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine("Error al escribir la bitácora: " + ex.Message);
            }
        }

        private static string GetLogPath(DateTime date)
        {
            // Only the date part of the argument picks the file, so any two times on the same day
            // map to the same log.
            return Path.Combine(LogFolder, $"Log_{date:yyyy-MM-dd}.xml");
        }
    }
}
