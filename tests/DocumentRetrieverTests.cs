/*
 * Asks a started TestHost for the documents of given processes and window titles. The Inventor
 * test steers the result through STANDIN_INVENTOR_FILE and STANDIN_INVENTOR_BUSY, process-wide
 * variables. For that reason the class is in the environment collection and clears both in
 * finally.
 */
using System;
using Xunit;

namespace Tests;

[Collection("environment")]
public class DocumentRetrieverTests
{
    [Fact]
    public void Inventor_names_the_open_file_and_while_busy_the_one_found_for_that_window()
    {
        using var host = new TestHost().Start();
        try
        {
            // The test expects the full path as the name and the file name alone as the group.
            Environment.SetEnvironmentVariable("STANDIN_INVENTOR_FILE", "/data/parts/bracket.ipt");
            var document = host.Document("Inventor", "Autodesk Inventor - bracket");
            Assert.Equal("/data/parts/bracket.ipt", document.DocumentName);
            Assert.Equal("bracket.ipt", document.DocumentGroupName);

            Environment.SetEnvironmentVariable("STANDIN_INVENTOR_FILE", "/data/parts/hinge.ipt");
            Assert.Equal("hinge.ipt", host.Document("Inventor", "Autodesk Inventor - hinge").DocumentGroupName);

            // While busy, the bracket window is expected to get the document found for it earlier,
            // not the hinge file that is still set.
            Environment.SetEnvironmentVariable("STANDIN_INVENTOR_BUSY", "true");
            Assert.Equal("/data/parts/bracket.ipt", host.Document("Inventor", "Autodesk Inventor - bracket").DocumentName);

            Environment.SetEnvironmentVariable("STANDIN_INVENTOR_BUSY", null);
            // An empty file value is expected to give no document.
            Environment.SetEnvironmentVariable("STANDIN_INVENTOR_FILE", "");
            Assert.Null(host.Document("Inventor", "Autodesk Inventor"));
        }
        finally
        {
            Environment.SetEnvironmentVariable("STANDIN_INVENTOR_FILE", null);
            Environment.SetEnvironmentVariable("STANDIN_INVENTOR_BUSY", null);
        }
    }

    [Theory]
    [InlineData("Acrobat", "report.pdf - Adobe Acrobat Pro")]
    [InlineData("explorer", "Documents")]
    [InlineData("notepad", "notes.txt - Notepad")]
    public void Without_COM_or_a_retriever_for_the_process_no_document_is_found(string process, string title)
    {
        using var host = new TestHost().Start();
        Assert.Null(host.Document(process, title));
    }
}
