using System.Threading.Tasks;
using MailKit.Net.Smtp;
using MailKit.Security;
using MimeKit;

namespace SysaLor.Core.Services
{
    /// <summary>
    /// Envío de correos HTML por SMTP. Un fallo se propaga al llamador, que reintenta después.
    /// </summary>
    public class NotificationService
    {
        private readonly string _smtpHost;
        private readonly int _smtpPort;
        private readonly string _smtpUser;
        private readonly string _smtpPassword;

        public NotificationService(string smtpHost, int smtpPort, string smtpUser, string smtpPassword)
        {
            _smtpHost = smtpHost;
            _smtpPort = smtpPort;
            _smtpUser = smtpUser;
            _smtpPassword = smtpPassword;
        }

        public async Task SendEmailAsync(string to, string subject, string htmlBody)
        {
            var message = new MimeMessage();
            message.From.Add(MailboxAddress.Parse(_smtpUser));
            message.To.Add(MailboxAddress.Parse(to));
            message.Subject = subject;
            message.Body = new BodyBuilder { HtmlBody = htmlBody }.ToMessageBody();

            using var client = new SmtpClient();
            // Auto: el puerto 465 usa TLS desde el inicio; los demás, STARTTLS si el servidor lo ofrece.
            await client.ConnectAsync(_smtpHost, _smtpPort, SecureSocketOptions.Auto);
            await client.AuthenticateAsync(_smtpUser, _smtpPassword);
            await client.SendAsync(message);
            await client.DisconnectAsync(true);
        }
    }
}
