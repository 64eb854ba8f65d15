/*
 * The rules under the glossary, invite codes, licence tokens and meeting records. The licence key
 * pair is made inside each test and never leaves it.
 */
using System.Security.Cryptography;
using System.Text;
using ListenTranslate.Core;

namespace ListenTranslate.Tests;

public class GlossaryTests
{
    [Fact]
    public void ParsesEverySeparatorAndSkipsComments()
    {
        var glossary = Glossary.Parse("# 课程术语\n梯度=gradient\n张量 -> tensor\n矩阵→matrix\n向量\tvector\nA=>B=C\n\n");
        Assert.Equal(5, glossary.Count);
        Assert.Equal("gradient", glossary["梯度"]);
        Assert.Equal("tensor", glossary["张量"]);
        Assert.Equal("matrix", glossary["矩阵"]);
        Assert.Equal("vector", glossary["向量"]);
        Assert.Equal("B=C", glossary["A"]);
    }

    [Fact]
    public void CountsLinesItCannotUse()
    {
        var (dictionary, ignored) = Glossary.Inspect("没有分隔符\n=空原文\n空译文=\n" + new string('长', Glossary.MaxLength + 1) + "=long\n好=good");
        Assert.Single(dictionary);
        Assert.Equal(4, ignored);
    }

    [Fact]
    public void StopsAtTheLimitButStillReplacesKnownSources()
    {
        var lines = Enumerable.Range(0, Glossary.Limit).Select(i => $"w{i}=t{i}").Append("extra=x").Append("w0=again");
        var (dictionary, ignored) = Glossary.Inspect(string.Join('\n', lines));
        Assert.Equal(Glossary.Limit, dictionary.Count);
        Assert.Equal(1, ignored);
        Assert.Equal("again", dictionary["w0"]);
    }
}

public class InviteCodeTests
{
    [Fact]
    public void NormalizesLookAlikesAndGroupsForDisplay()
    {
        Assert.Equal("W7S7N9W0MXB1", InviteCode.Normalize("w7s7-n9wo mxbl"));
        Assert.Equal("W7S7-N9W0-MXB1", InviteCode.Display("w7s7n9wOmxbI"));
    }

    [Theory]
    [InlineData("W7S7-N9W0-MXBU")]
    [InlineData("W7S7-N9W0-MXB")]
    [InlineData(null)]
    public void RefusesOtherLettersAndLengths(string? code)
    {
        Assert.Null(InviteCode.Normalize(code));
        if (code != null) Assert.Equal(code, InviteCode.Display(code));
    }
}

public class LicenseTests
{
    static readonly DateTimeOffset Now = new(2026, 12, 1, 0, 0, 0, TimeSpan.Zero);
    static readonly string Device = License.DeviceHash("test-machine");

    static string Token(ECDsa key, string device, DateTimeOffset until)
    {
        static string B64(byte[] data) => Convert.ToBase64String(data).TrimEnd('=').Replace('+', '-').Replace('/', '_');
        var payload = $"{{\"v\":1,\"lid\":\"L1\",\"hint\":\"MXBN\",\"dev\":\"{device}\",\"plt\":\"windows\",\"iat\":{Now.AddDays(-1).ToUnixTimeSeconds()},\"chk\":{Now.AddDays(7).ToUnixTimeSeconds()},\"until\":{until.ToUnixTimeSeconds()}}}";
        var signed = "lt1." + B64(Encoding.UTF8.GetBytes(payload));
        return signed + "." + B64(key.SignData(Encoding.ASCII.GetBytes(signed), HashAlgorithmName.SHA256, DSASignatureFormat.IeeeP1363FixedFieldConcatenation));
    }

    [Fact]
    public void AcceptsAGoodToken()
    {
        using var key = ECDsa.Create(ECCurve.NamedCurves.nistP256);
        var license = License.Verify(Token(key, Device, Now.AddDays(30)), key.ExportSubjectPublicKeyInfo(), Device, now: Now);
        Assert.Equal("MXBN", license.Hint);
        Assert.False(license.NeedsCheck(Now));
        Assert.True(license.NeedsCheck(Now.AddDays(8)));
    }

    [Fact]
    public void RefusesForgedOtherDeviceExpiredAndMalformedTokens()
    {
        using var key = ECDsa.Create(ECCurve.NamedCurves.nistP256);
        using var forger = ECDsa.Create(ECCurve.NamedCurves.nistP256);
        var spki = key.ExportSubjectPublicKeyInfo();
        LicenseProblem Problem(string token) =>
            Assert.Throws<LicenseException>(() => License.Verify(token, spki, Device, now: Now)).Problem;

        Assert.Equal(LicenseProblem.Untrusted, Problem(Token(forger, Device, Now.AddDays(30))));
        Assert.Equal(LicenseProblem.FromAnotherDevice, Problem(Token(key, License.DeviceHash("other"), Now.AddDays(30))));
        Assert.Equal(LicenseProblem.Expired, Problem(Token(key, Device, Now.AddDays(-1))));
        Assert.Equal(LicenseProblem.Untrusted, Problem("lt1.not-a-token"));
    }
}

public class MeetingRepositoryTests
{
    [Fact]
    public async Task SavesThenLoadsWithAMarkdownCopy()
    {
        var folder = Path.Combine(Path.GetTempPath(), "lt-records-" + Guid.NewGuid().ToString("N"));
        try
        {
            var repository = new MeetingRepository(folder);
            var meeting = new MeetingDocument { Title = "周会", Kind = SessionKind.Meeting };
            var stream = Guid.NewGuid();
            meeting.Record(new CaptionLine("1") { Stable = "早上好", IsFinal = true }, MeetingChannel.System, MeetingTrack.Original, stream, "zh");
            meeting.Record(new CaptionLine("1") { Stable = "Good morning", IsFinal = true }, MeetingChannel.System, MeetingTrack.Translation, stream, "en");
            meeting.End();
            await repository.SaveAsync(meeting);
            File.WriteAllText(Path.Combine(folder, "broken.json"), "{");

            var (meetings, damaged) = repository.Load();
            var loaded = Assert.Single(meetings);
            Assert.Equal(1, damaged);
            Assert.Equal(meeting.Id, loaded.Id);
            Assert.Equal(["早上好", "Good morning"], loaded.OrderedEntries.Select(x => x.Text));
            Assert.Equal(MeetingTrack.Translation, loaded.Entries[1].Track);
            var markdown = File.ReadAllText(repository.PathFor(meeting.Id, ".md"));
            Assert.StartsWith("# 周会", markdown);
            Assert.Contains("Good morning", markdown);
        }
        finally { Directory.Delete(folder, true); }
    }
}
