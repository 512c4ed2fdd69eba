/*
 * Checks the license tab against the running service by pressing its refresh, activate, import and
 * folder buttons. The formatter is called directly by reflection. Refusals change the status line
 * twice: first to a failure text while the box is open, then to a refreshed text after it closes.
 */
using System.IO;
using WinForms = System.Windows.Forms;
using Xunit;

namespace GalraTro.Tests;

[Collection("app")]
public sealed class LicenseTests(App app)
{
    [Fact]
    public void RefreshShowsTheIndentedLicenceStatus()
    {
        // Clearing the box first means the wait below proves a fresh load, not text left over from
        // startup.
        app.On(() => app.Get<WinForms.Control>("licenseBox").Text = "");
        app.Press("Refresh", "License");
        // The two-space indent after a newline shows that the status is shown as indented JSON.
        App.WaitFor(() => app.Text("licenseBox").Contains("\n  \"status\": \"not activated\""));
    }

    [Fact]
    public void ActivationPostsTheCodeAndShowsTheRefusalThroughFormatLicenseError()
    {
        app.On(() => app.Get<WinForms.Control>("licenseCodeBox").Text = " ABC-1 ");
        app.Press("Activate Online", "License");
        App.WaitFor(() => app.Boxes().Count == 1);
        Assert.Equal("License activation failed.", app.Text("licenseActionText"));
        // The box joins the error name and the HTTP status with blank CRLF lines.
        Assert.Equal("license_activation_refused\r\n\r\nHTTP 403", app.CloseBox("Peldarex License"));
        App.WaitFor(() => app.Text("licenseActionText") == "License status refreshed.");
    }

    [Fact]
    public void ActivationWithABlankCodeShowsABoxAndSendsNothing()
    {
        // Presetting the label lets the test see that a blank code starts no request.
        app.On(() => { app.Get<WinForms.Control>("licenseCodeBox").Text = "   "; app.Get<WinForms.Control>("licenseActionText").Text = "untouched"; });
        app.Press("Activate Online", "License");
        Assert.Equal("Paste the Peldarex license code first.", app.CloseBox("Peldarex License"));
        Assert.Equal("untouched", app.Text("licenseActionText"));
    }

    [Fact]
    public void ImportUploadsTheChosenFileUnderFileWithItsNameAndShowsTheRefusal()
    {
        string file = Path.Combine(app.Data, "key.alvefen");
        File.WriteAllText(file, "licence");
        app.Press("Import License File", "License");
        app.ChooseFile("Select Peldarex license file", file);
        App.WaitFor(() => app.Boxes().Count == 1);
        Assert.Equal("License update failed.", app.Text("licenseActionText"));
        string body = app.CloseBox("Peldarex License");
        // Spaces are stripped so the match does not depend on how the reply is spaced.
        Assert.Contains("\"error\":\"license_file_refused\"", body.Replace(" ", ""));
        Assert.Contains("\"file\":\"key.alvefen\"", body.Replace(" ", ""));
        App.WaitFor(() => app.Text("licenseActionText") == "License status refreshed.");
    }

    [Fact]
    public void OpenLicenseFolderAsksTheServiceThenHandsTheFolderToTheShell()
    {
        app.Press("Open License Folder", "License");
        // Mono cannot shell-execute a folder here, so the job ends in the form's own error box.
        Assert.StartsWith("/api/license/folder failed.", app.CloseBox("Peldarex API"));
        // The folder exists, so the service made it before the shell step failed.
        Assert.True(Directory.Exists(Path.Combine(app.Data, "license")));
    }

    [Fact]
    public void FormatLicenseErrorCondensesErrorReplies()
    {
        string Format(string response) => (string)App.Call(null, "FormatLicenseError", response)!;
        // A whitespace-only reply gives the fixed empty-response sentence.
        Assert.Equal("License activation failed. The server returned an empty response.", Format(" "));
        // url is used and fallback_url ignored, with error defaulting to
        // license_activation_failed. A raw body mentioning 404 becomes a short sentence.
        Assert.Equal("license_activation_failed\r\n\r\nhttps://a\r\n\r\nThe licensing URL returned 404 Not Found.",
            Format("{\"url\":\"https://a\",\"fallback_url\":\"https://b\",\"raw\":\"<h1>error 404</h1>\"}"));
        // With no url, fallback_url is shown, and the 450-character raw body is cut to 300
        // characters plus an ellipsis.
        Assert.Equal("e\r\n\r\nhttps://b\r\n\r\n" + new string('r', 300) + "...",
            Format("{\"error\":\"e\",\"fallback_url\":\"https://b\",\"raw\":\"" + new string('r', 450) + "\"}"));
        // Text that is not JSON is cut to 500 characters plus an ellipsis.
        Assert.Equal(new string('x', 500) + "...", Format(new string('x', 600)));
        // JSON that is not an object comes back unchanged.
        Assert.Equal("[\"not an object\"]", Format("[\"not an object\"]"));
    }
}
