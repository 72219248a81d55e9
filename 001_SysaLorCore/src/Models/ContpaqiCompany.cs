/*
 * Plain data record for one company: an identifier, a name, an RFC, four database names for
 * document and other metadata and content, and a folder path. Every field defaults to an empty
 * string.
 */
namespace SysaLor.Core.Models
{
    public class ContpaqiCompany
    {
        public string GuidCompany { get; set; } = string.Empty;
        public string NombreEmpresa { get; set; } = string.Empty;
        public string RFC { get; set; } = string.Empty;
        public string DB_DocumentsMetadata { get; set; } = string.Empty;
        public string DB_DocumentsContent { get; set; } = string.Empty;
        public string DB_OthersMetadata { get; set; } = string.Empty;
        public string DB_OthersContent { get; set; } = string.Empty;
        public string CompanyPath { get; set; } = string.Empty;
    }
}
