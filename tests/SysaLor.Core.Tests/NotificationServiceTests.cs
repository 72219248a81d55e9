/*
 * Sends real mail over SMTP on port 465 and then polls the mail folder through TestData.FindMail,
 * matching on a unique subject. The second test expects an exception both from a host name that
 * cannot resolve and from localhost on port 2525.
 */
using MimeKit;
using SysaLor.Core.Services;
using Xunit;

namespace SysaLor.Core.Tests;

// Correo por el SMTP sustituto (smtp.hostinger.com:465 dentro de stubs/run).
public class NotificationServiceTests
{
    [Fact]
    public async Task SendEmailAsync_LlegaConAsuntoYCuerpoHtml()
    {
        // The GUID lets FindMail pick this message out of a mail folder that keeps messages from
        // earlier runs.
        string subject = "Prueba " + Guid.NewGuid();
        await new NotificationService("smtp.hostinger.com", 465, "soporte@respaldos-soporte.example", "clave")
            .SendEmailAsync("cliente@example.com", subject, "<p>Respaldo <b>correcto</b></p>");

        var message = TestData.FindMail(subject);
        Assert.NotNull(message);
        Assert.Equal("cliente@example.com", ((MailboxAddress)message!.To[0]).Address);
        Assert.Contains("<b>correcto</b>", message.HtmlBody);
    }

    [Fact]
    public async Task SendEmailAsync_ServidorInalcanzable_Lanza()
    {
        await Assert.ThrowsAnyAsync<Exception>(() => new NotificationService("smtp.noexiste.invalid", 465, "a@b.example", "x")
            .SendEmailAsync("c@d.example", "s", "<p/>"));
        await Assert.ThrowsAnyAsync<Exception>(() => new NotificationService("localhost", 2525, "a@b.example", "x")
            .SendEmailAsync("c@d.example", "s", "<p/>"));
    }
}
