/*
 * Tests the PDF writers by reading each output file as text: the user guide has to run past one A4
 * page, and a job card has to get shorter when DPF work is omitted.
 */
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using LorleVo.Models;
using LorleVo.Services.Reports;
using Xunit;

namespace LorleVo.Tests;

public class ReportTests
{
    /// <summary>Page objects in the PDF (not the /Pages tree node).</summary>
    private static int Pages(string pdf) => Regex.Matches(File.ReadAllText(pdf), @"/Type /Page\b").Count;

    [Fact]
    public void UserGuideFlowsOntoMoreThanOneA4Page()
    {
        var pdf = UserGuide.Write(Path.Combine(TestAppData.NewFolder(), "guide.pdf"));
        Assert.StartsWith("%PDF", File.ReadAllText(pdf));
        Assert.True(Pages(pdf) > 1);
        // A MediaBox of 595 × 842 points is A4 portrait.
        Assert.Contains("/MediaBox [0 0 595 842]", File.ReadAllText(pdf));
    }

    [Fact]
    public void JobCardIsShorterWhenTheJobOmitsDpfWork()
    {
        var dir = TestAppData.NewFolder();
        // A job built straight from JSON with a file path, with no store involved.
        var job = new JobRecord(new JsonObject { ["customer"] = "Test Customer" }, Path.Combine(dir, "job.json"));
        var full = DeskJobCard.Write(job, Path.Combine(dir, "card.pdf"));
        // Setting dpf_omit on the same job is the only change between the two cards.
        job.SetBool("dpf_omit", true);
        var omitted = DeskJobCard.Write(job, Path.Combine(dir, "card-omit.pdf"));
        Assert.StartsWith("%PDF", File.ReadAllText(full));
        Assert.True(Pages(omitted) < Pages(full));
    }
}
