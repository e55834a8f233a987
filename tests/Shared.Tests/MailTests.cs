/*
 * Tests how MailWorker.GetMailWorker picks and runs a mail worker. With SaasMode false and SMTP
 * settings it yields an SmtpMailWorker sending to the SMTP stub on port 2525, whose stored .eml
 * files are searched for a unique subject; with SaasMode true and an IAppConfigMail it yields the
 * HTTP workers, whose requests a one-shot loopback listener captures. SaasMode is static and
 * shared by all tests, so each test sets it before asking for a worker and the HTTP tests set it
 * back to false afterwards.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading.Tasks;
using SeltaNo.Shared.AppConfig;
using SeltaNo.Shared.Mail.Enums;
using SeltaNo.Shared.Mail.Models;
using SeltaNo.Shared.Mail.Workers;
using Xunit;

public class MailTests
{
    /// <summary>
    /// Minimal settings for the HTTP workers: only the type and URL vary, the credentials are
    /// empty, and the token tok shows up in the core worker's request URL.
    /// </summary>
    class MailConfig : IAppConfigMail
    {
        public MailerType MailType { get; set; }
        public string MailServerUrl { get; set; }
        public string UserName => "";
        public string Password => "";
        public string MailFrom => "";
        public int Port => 0;
        public bool RequireSsl => false;
        public string CoreServerAuthToken => "tok";
    }

    static MailParameters Mail(string subject) => new MailParameters
    {
        From = "server@example.test", To = "admin@example.test", Subject = subject, Msg = "Usage report", AttachLogo = false
    };

    // Loopback HTTP mail service stand-in: answers once with the given status and hands back the request.
    static (string url, Task<(string rawUrl, string body)> request) HttpMailService(int status)
    {
        // A free port is found by binding a TcpListener to port 0 and reading the port it was
        // given, then stopping it so the HttpListener can take that port.
        var l = new TcpListener(IPAddress.Loopback, 0); l.Start(); var port = ((IPEndPoint)l.LocalEndpoint).Port; l.Stop();
        var url = $"http://127.0.0.1:{port}/mail/";
        var listener = new HttpListener(); listener.Prefixes.Add(url); listener.Start();
        return (url, Task.Run(() =>
        {
            // GetContext blocks until the worker's single request arrives; the reply body is ok
            // for 200 and otherwise a JSON message that the 401 test expects back as the result
            // message.
            var ctx = listener.GetContext();
            var body = new StreamReader(ctx.Request.InputStream).ReadToEnd();
            ctx.Response.StatusCode = status;
            using (var w = new StreamWriter(ctx.Response.OutputStream)) w.Write(status == 200 ? "ok" : "{\"message\":\"bad token\"}");
            listener.Stop();
            return (ctx.Request.RawUrl, body);
        }));
    }

    [Fact]
    public void SmtpWorkerSendsMessageWithAttachment()
    {
        Stubs.Start("smtp");
        var attachment = Path.Combine(Path.GetTempPath(), "usage-" + Guid.NewGuid().ToString("N") + ".csv");
        File.WriteAllText(attachment, "feature,users\ncad,3\n");
        var subject = "Report " + Guid.NewGuid().ToString("N");
        var p = Mail(subject);
        p.AttachmentsFileNames = new List<string> { attachment };

        MailWorker.SaasMode = false;
        var worker = MailWorker.GetMailWorker(new MailServerSettings { Host = "127.0.0.1", Port = 2525 });
        worker.SendMail(p);

        Assert.IsType<SmtpMailWorker>(worker);
        Assert.True(worker.LastSentSuccessful(), worker.LastSendingErrorMessage);
        // The stub's folder comes from SMTP_STUB_DIR or defaults to /tmp/smtp-stub; the random
        // subject lets Single match only this run's message.
        var stored = Directory.GetFiles(Environment.GetEnvironmentVariable("SMTP_STUB_DIR") ?? "/tmp/smtp-stub", "*.eml")
            .Select(File.ReadAllText).Single(m => m.Contains(subject));
        Assert.Contains("admin@example.test", stored);
        Assert.Contains(Path.GetFileName(attachment), stored);
    }

    [Fact]
    public async Task HttpWorkersPostToTheMailService()
    {
        MailWorker.SaasMode = true;
        var core = HttpMailService(200);
        // The trailing slash is trimmed because the core worker appends its own path, giving
        // /mail/email/send?token=tok as asserted below.
        var coreWorker = MailWorker.GetMailWorker(null, new MailConfig { MailType = MailerType.CoreMail, MailServerUrl = core.url.TrimEnd('/') });
        var p = Mail("Core");
        p.Attachments.Add(new Attachment { Name = "a.txt", Content = new byte[] { 65 } });
        coreWorker.SendMail(p);
        Assert.True(coreWorker.LastSentSuccessful(), coreWorker.LastSendingErrorMessage);
        var (coreUrl, coreBody) = await core.request;
        Assert.Equal("/mail/email/send?token=tok", coreUrl);
        Assert.Contains("\"Subject\":\"Core\"", coreBody);
        Assert.Contains("\"Name\":\"a.txt\"", coreBody);

        var php = HttpMailService(200);
        var phpWorker = MailWorker.GetMailWorker(null, new MailConfig { MailType = MailerType.PhpMail, MailServerUrl = php.url });
        phpWorker.SendMail(Mail("Php report"));
        Assert.True(phpWorker.LastSentSuccessful(), phpWorker.LastSendingErrorMessage);
        // The PHP worker sends its fields in the query string, percent-encoded, so @ becomes %40
        // and spaces %20; StartsWith leaves room for parameters after the recipient.
        Assert.StartsWith("/mail/?from=server%40example.test&subject=Php%20report&msg=Usage%20report&bcc=&to=admin%40example.test", (await php.request).rawUrl);
        MailWorker.SaasMode = false;
    }

    [Fact]
    public async Task PhpWorkerRecordsAGatewayErrorAsFailed()
    {
        MailWorker.SaasMode = true;
        var php = HttpMailService(500);
        var worker = MailWorker.GetMailWorker(null, new MailConfig { MailType = MailerType.PhpMail, MailServerUrl = php.url });
        worker.SendMail(Mail("Php report"));
        // Awaiting the captured request lets the listener finish before SaasMode is reset.
        await php.request;
        MailWorker.SaasMode = false;

        Assert.True(worker.LastSentFailed());
    }

    [Fact]
    public void SmtpWorkerSendsToAListEndingWithASemicolon()
    {
        Stubs.Start("smtp");
        var subject = "Alert " + Guid.NewGuid().ToString("N");
        var p = Mail(subject);
        // The trailing semicolon leaves an empty last entry, yet the send must succeed and the
        // second address must reach the stored message.
        p.To = "admin@example.test;ops@example.test;";

        MailWorker.SaasMode = false;
        var worker = MailWorker.GetMailWorker(new MailServerSettings { Host = "127.0.0.1", Port = 2525 });
        worker.SendMail(p);

        Assert.True(worker.LastSentSuccessful(), worker.LastSendingErrorMessage);
        var stored = Directory.GetFiles(Environment.GetEnvironmentVariable("SMTP_STUB_DIR") ?? "/tmp/smtp-stub", "*.eml")
            .Select(File.ReadAllText).Single(m => m.Contains(subject));
        Assert.Contains("ops@example.test", stored);
    }

    [Fact]
    public async Task CoreWorkerMapsHttpErrorsToResultTypes()
    {
        MailWorker.SaasMode = true;
        var service = HttpMailService(401);
        // The cast exposes SendMailWithOperationResultAsync, which turns the 401 into
        // AuthorizationError and takes the message from the JSON body.
        var worker = (CoreMailWorker)MailWorker.GetMailWorker(null, new MailConfig { MailType = MailerType.CoreMail, MailServerUrl = service.url.TrimEnd('/') });
        var result = await worker.SendMailWithOperationResultAsync(Mail("Core"));
        MailWorker.SaasMode = false;

        Assert.Equal(OperationResultType.AuthorizationError, result.ErrorType);
        Assert.Equal("bad token", result.Message);
        Assert.True(worker.LastSentFailed());
    }
}
