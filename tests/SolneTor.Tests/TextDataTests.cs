using System.Text.Json;
using ClosedXML.Excel;
using Microsoft.Xrm.Sdk;
using SolneTor.Core.DataShaping;
using SolneTor.Core.EmailMarkup;
using SolneTor.Core.Envelope;
using SolneTor.Core.TextUtils;
using SolneTor.DataverseHost;
using SolneTor.Plugins.CustomApis;

namespace SolneTor.Tests;

/// <summary>Text and data jobs, tried on their core operations (the plug-ins sit behind UtilityGate).</summary>
public class TextDataTests
{
    /// <summary>
    /// Assert.Throws matches the exact type, so a subclass of SolneTorException would fail here
    /// instead of returning its code.
    /// </summary>
    private static string Code(Action act) => Assert.Throws<SolneTorException>(act).Code;

    [Fact]
    public void SplitJoinPlugin_RefusesWithoutLicence()
    {
        // The options are valid, so the only reason left for the refusal is the missing licence.
        Assert.Equal(ErrorCodes.UtilityLicenseRequired, PluginRun.ErrorCode(new SplitJoinPlugin(),
            ("Text", "a,b"), ("options", "{\"mode\":\"split\",\"delimiter\":\",\"}")));
    }

    [Fact]
    public void Base64_EncodesAndDecodesUtf8_AndRejectsBadInput()
    {
        Assert.Equal("aMOpbGxv", Base64Operation.Encode("héllo").Base64);
        Assert.Equal("héllo", Base64Operation.Decode("aMOpbGxv").Text);
        Assert.Equal(ErrorCodes.TextInvalidBase64, Code(() => Base64Operation.Decode("abc$")));
        // This input is padded and uses only Base64 characters, yet it still gets the same code,
        // so the check covers more than the alphabet.
        Assert.Equal(ErrorCodes.TextInvalidBase64, Code(() => Base64Operation.Decode("/w==")));
    }

    [Fact]
    public void HashText_DigestsAndHmac()
    {
        // A null algorithm falls back to a 64-hex-character (32-byte) digest.
        Assert.Equal("ba7816bf8f01cfea414140de5dae2223b00361a396177a9cb410ff61f20015ad",
            HashTextOperation.Execute("abc", new HashTextOptions(null!)).HexHash);
        Assert.Equal("900150983cd24fb0d6963f7d28e17f72",
            HashTextOperation.Execute("abc", new HashTextOptions("MD5")).HexHash);
        // A key turns plain sha256 into an HMAC; the name alone does not decide it.
        Assert.Equal("f7bc83f430538424b13298e6aa6fb143ef4d59a14946175997479dbc2d1a3cd8",
            HashTextOperation.Execute("The quick brown fox jumps over the lazy dog", new HashTextOptions("sha256", "key")).HexHash);
    }

    [Fact]
    public void HashText_RejectsUnknownAlgorithmAndMissingHmacKey()
    {
        Assert.Equal(ErrorCodes.TextUnsupportedHashAlgorithm, Code(() => HashTextOperation.Execute("x", new HashTextOptions("crc32"))));
        // Naming an hmac- algorithm without a key is refused rather than hashed with an empty key.
        Assert.Equal(ErrorCodes.TextHmacKeyMissing, Code(() => HashTextOperation.Execute("x", new HashTextOptions("hmac-sha256"))));
    }

    [Fact]
    public void GenerateGuid_FormatCountAndBadFormat()
    {
        var guids = GenerateGuidOperation.Execute(new GenerateGuidOptions("N", 3)).Guids;
        Assert.Equal(3, guids.Distinct().Count());
        Assert.All(guids, g => Assert.Matches("^[0-9a-f]{32}$", g));
        // A count of zero still yields one GUID.
        Assert.Single(GenerateGuidOperation.Execute(new GenerateGuidOptions("D", 0)).Guids);
        Assert.Equal(ErrorCodes.TextInvalidGuidFormat, Code(() => GenerateGuidOperation.Execute(new GenerateGuidOptions("z"))));
    }

    [Fact]
    public void GeneratePassword_HonoursClassesAndCustomCharset()
    {
        // Only the third class flag is on, so every character of each 20-character password is a
        // digit.
        var digits = GeneratePasswordOperation.Execute(new GeneratePasswordOptions(20, false, false, true, false, null!, 2)).Passwords;
        Assert.Equal(2, digits.Count);
        Assert.All(digits, p => Assert.Matches("^[0-9]{20}$", p));
        // A custom charset replaces the class flags entirely.
        var custom = GeneratePasswordOperation.Execute(new GeneratePasswordOptions(12, CustomCharset: "ab")).Passwords;
        Assert.Matches("^[ab]{12}$", Assert.Single(custom));
    }

    [Fact]
    public void GeneratePassword_ImpossibleSpecIsRejected()
    {
        Assert.Equal(ErrorCodes.TextInvalidPasswordSpec,
            Code(() => GeneratePasswordOperation.Execute(new GeneratePasswordOptions(8, false, false, false, false))));
    }

    [Fact]
    public void TextCase_ConvertsAndRejectsUnknownMode()
    {
        Assert.Equal("hello_world_foo", TextCaseOperation.Execute("Hello world-foo", new TextCaseOptions("snake")).Text);
        // The mode is trimmed and matched without regard to case.
        Assert.Equal("helloWorldFoo", TextCaseOperation.Execute("hello WORLD foo", new TextCaseOptions(" Camel ")).Text);
        Assert.Equal(ErrorCodes.TextUnsupportedCaseMode, Code(() => TextCaseOperation.Execute("x", new TextCaseOptions("weird"))));
    }

    [Fact]
    public void Trim_ModesAndCharacters()
    {
        Assert.Equal("a b", TrimOperation.Execute("  a b \t", new TrimOptions()).Text);
        // Characters from the set are stripped in any order, but only at the start; the trailing
        // "yx" stays.
        Assert.Equal("hiyx", TrimOperation.Execute("xyxhiyx", new TrimOptions("start", "xy")).Text);
        Assert.Equal(ErrorCodes.InvalidInput, Code(() => TrimOperation.Execute("x", new TrimOptions("middle"))));
    }

    [Fact]
    public void Split_OnWholeDelimiter_WithLimitAndEmptyRemoval()
    {
        // The delimiter is matched as a whole string: "a, b, , c" gives "a", "b", "", "c", and the
        // empty part is then dropped.
        Assert.Equal(new[] { "a", "b", "c" }, SplitJoinOperation.Split("a, b, , c", new SplitOptions(", ", RemoveEmptyEntries: true)).Parts);
        // With a limit of 2, the remainder after the first split is kept unsplit.
        Assert.Equal(new[] { "a", "b,c" }, SplitJoinOperation.Split("a,b,c", new SplitOptions(",", 2)).Parts);
        Assert.Equal(ErrorCodes.InvalidInput, Code(() => SplitJoinOperation.Split("a", new SplitOptions(""))));
    }

    [Fact]
    public void Join_UsesDelimiterOrNone()
    {
        Assert.Equal("a-b-c", SplitJoinOperation.Join(new[] { "a", "b", "c" }, new JoinOptions("-")).Text);
        Assert.Equal("ab", SplitJoinOperation.Join(new[] { "a", "b" }, new JoinOptions()).Text);
    }

    [Fact]
    public void RegexMatch_AllMatchesWithGroups_AndPatternErrors()
    {
        var r = RegexOperations.Match("a1 b22", new RegexMatchOptions(@"(?<n>\d+)", MatchAll: true));
        Assert.True(r.Success);
        Assert.Equal(new[] { "1", "22" }, r.Matches.Select(m => m.NamedGroups["n"]));
        // "22" starts after "a1 b", at index 4.
        Assert.Equal(4, r.Matches[1].Index);
        Assert.False(RegexOperations.Match("abc", new RegexMatchOptions(@"\d")).Success);
        Assert.Equal(ErrorCodes.InvalidInput, Code(() => RegexOperations.Match("x", new RegexMatchOptions(""))));
        Assert.Equal(ErrorCodes.TextRegexInvalidPattern, Code(() => RegexOperations.Match("x", new RegexMatchOptions("("))));
    }

    [Fact]
    public void RegexMatch_TimeoutHasItsOwnCode()
    {
        // Nested quantifiers against 40 'a's and a trailing '!' backtrack far longer than the 1 ms
        // allowed.
        Assert.Equal(ErrorCodes.TextRegexTimeout,
            Code(() => RegexOperations.Match(new string('a', 40) + "!", new RegexMatchOptions("^(a+)+$", TimeoutMs: 1))));
    }

    [Fact]
    public void RegexExtract_GroupNameWinsOverIndex()
    {
        const string text = "k1=v1; k2=v2";
        const string pattern = @"(?<key>\w+)=(\w+)";
        // .NET numbers unnamed groups before named ones, so index 1 is the value group.
        Assert.Equal(new[] { "v1", "v2" }, RegexOperations.Extract(text, new RegexExtractOptions(pattern, GroupIndex: 1)).Values);
        // A group name, when given, is used and the index is ignored.
        Assert.Equal(new[] { "k1", "k2" }, RegexOperations.Extract(text, new RegexExtractOptions(pattern, GroupName: "key", GroupIndex: 1)).Values);
    }

    [Fact]
    public void RegexReplace_FirstOrAll_WithSubstitutions()
    {
        var first = RegexOperations.Replace("a1 b2", new RegexReplaceOptions(@"(\w)(\d)", "$2$1"));
        // Without ReplaceAll, only the first match is swapped.
        Assert.Equal(("1a b2", 1), (first.Text, first.ReplacementCount));
        var all = RegexOperations.Replace("A1 a2", new RegexReplaceOptions("a", "-", IgnoreCase: true, ReplaceAll: true));
        Assert.Equal(("-1 -2", 2), (all.Text, all.ReplacementCount));
    }

    [Fact]
    public void CsvToJson_HeaderAndHeaderless_QuotedFields()
    {
        // The header ends in CRLF and the data rows in LF; the quoted field holds a comma, doubled
        // quotes and a line break.
        const string csv = "name,note\r\nAnn,\"a, \"\"b\"\"\nc\"\nBob,x";
        var rows = JsonDocument.Parse(CsvJsonOperation.CsvToJson(csv, null!).Json).RootElement;
        Assert.Equal(2, rows.GetArrayLength());
        Assert.Equal("a, \"b\"\nc", rows[0].GetProperty("note").GetString());
        // Headerless rows come out as arrays and keep their own lengths.
        Assert.Equal("[[\"1\",\"2\"],[\"3\"]]", CsvJsonOperation.CsvToJson("1;2\n3", new CsvOptions(';', '"', false)).Json);
    }

    [Fact]
    public void CsvToJson_UnterminatedQuoteIsMalformed()
    {
        Assert.Equal(ErrorCodes.DataCsvMalformed, Code(() => CsvJsonOperation.CsvToJson("a,\"b\n", null!)));
    }

    [Fact]
    public void JsonToCsv_UnionOfKeysAndArrays_AndInvalidJson()
    {
        // Columns are the union of keys in first-seen order, missing values are left empty, and
        // every row ends in CRLF.
        Assert.Equal("a,b\r\n1,\r\n,\"x,y\"\r\n",
            CsvJsonOperation.JsonToCsv("[{\"a\":1},{\"b\":\"x,y\"}]", null!).Csv);
        Assert.Equal("1;true\r\n", CsvJsonOperation.JsonToCsv("[[1,true]]", new CsvOptions(';')).Csv);
        Assert.Equal(ErrorCodes.DataJsonInvalid, Code(() => CsvJsonOperation.JsonToCsv("{\"a\":", null!)));
        // Mixing objects and arrays in one document is refused.
        Assert.Equal(ErrorCodes.DataJsonInvalid, Code(() => CsvJsonOperation.JsonToCsv("[{\"a\":1},[2]]", null!)));
    }

    [Fact]
    public void JsonToXml_ItemNameReachesNestedArrays_AndDeclaresUtf8()
    {
        // An "@" key becomes an attribute, and the item name applies to arrays at any depth.
        var xml = JsonXmlOperation.JsonToXml("{\"m\":[[1,2]],\"@id\":\"7\"}", new XmlConversionOptions("doc", "row")).Xml;
        Assert.StartsWith("<?xml version=\"1.0\" encoding=\"utf-8\"?>", xml);
        var doc = System.Xml.Linq.XDocument.Parse(xml);
        Assert.Equal("7", doc.Root!.Attribute("id")!.Value);
        Assert.Equal(new[] { "1", "2" }, doc.Root.Element("m")!.Elements("row").Select(e => e.Value));
        // Without options, array items are named "item".
        var top = System.Xml.Linq.XDocument.Parse(JsonXmlOperation.JsonToXml("[1,2]", null!).Xml);
        Assert.Equal(2, top.Root!.Elements("item").Count());
        Assert.Equal(ErrorCodes.DataJsonInvalid, Code(() => JsonXmlOperation.JsonToXml("{", null!)));
    }

    [Fact]
    public void XmlToJson_AttributesRepeatsAndText_AndMalformedXml()
    {
        var json = JsonXmlOperation.XmlToJson("<r a=\"1\"><i>x</i><i>y</i><s>t</s></r>").Json;
        // Repeated siblings are merged into one array, and attributes get an "@" prefix.
        Assert.Equal("{\"@a\":\"1\",\"i\":[\"x\",\"y\"],\"s\":\"t\"}", json);
        Assert.Equal(ErrorCodes.DataXmlInvalid, Code(() => JsonXmlOperation.XmlToJson("<r><i></r>")));
    }

    [Fact]
    public void CsvToXlsx_WritesNamedSheetAsText()
    {
        var bytes = CsvXlsxOperation.CsvToXlsx("a,b\n1,\"x,y\"", null!, new CsvXlsxOptions("Data")).Content;
        using var wb = new XLWorkbook(new MemoryStream(bytes));
        var ws = wb.Worksheet("Data");
        Assert.Equal("x,y", ws.Cell(2, 2).GetString());
        // "1" is read back as text, so cells are not typed as numbers.
        Assert.Equal("1", ws.Cell(2, 1).GetString());
    }

    [Fact]
    public void XlsxToCsv_ReadsChosenSheet_AndMissingSheet()
    {
        byte[] xlsx;
        using (var wb = new XLWorkbook())
        {
            wb.Worksheets.Add("First").Cell(1, 1).SetValue("ignored");
            var ws = wb.Worksheets.Add("Second");
            ws.Cell(1, 1).SetValue("h1");
            ws.Cell(1, 2).SetValue("h2");
            ws.Cell(2, 1).SetValue("a;b");
            using var ms = new MemoryStream();
            wb.SaveAs(ms);
            xlsx = ms.ToArray();
        }
        var input = new FileInput("in.xlsx", xlsx);
        // An empty trailing cell still gives a field, and a value containing the delimiter is
        // quoted.
        Assert.Equal("h1;h2\r\n\"a;b\";\r\n", CsvXlsxOperation.XlsxToCsv(input, new CsvOptions(';'), new CsvXlsxOptions("Second")).Csv);
        // Without a sheet name, the first sheet is read.
        Assert.Equal("ignored\r\n", CsvXlsxOperation.XlsxToCsv(input, null!).Csv);
        Assert.Equal(ErrorCodes.DataXlsxSheetNotFound, Code(() => CsvXlsxOperation.XlsxToCsv(input, null!, new CsvXlsxOptions("Nope"))));
    }

    [Fact]
    public void MarkdownToHtml_RendersMarkdown()
    {
        var html = MarkdownToHtmlOperation.Execute("# Title\n\n*em* text").Html;
        Assert.Contains("<h1", html);
        Assert.Contains("<em>em</em>", html);
    }

    [Fact]
    public void HtmlToText_StripsMarkup()
    {
        var text = HtmlToTextOperation.Execute("<p>Hello <b>world</b></p><p>Bye</p>").Text;
        Assert.Contains("Hello world", text);
        Assert.Contains("Bye", text);
        Assert.DoesNotContain("<", text);
        // Inline text before a nested block ends its own line.
        Assert.Equal("Hello\nWorld", HtmlToTextOperation.Execute("<div>Hello<p>World</p></div>").Text);
    }

    [Fact]
    public void HtmlSanitize_DropsScriptsAndScriptLinks()
    {
        var html = HtmlSanitizeOperation.Execute("<p onclick=\"x()\">hi<script>evil()</script><a href=\"java&#09;script:x\">l</a><a href=\"https://e.x\">ok</a></p>").Html;
        // Browsers drop tabs inside URLs, so the entity still spells a script scheme; the link
        // loses its href but keeps its text.
        Assert.Equal("<p>hi<a>l</a><a href=\"https://e.x\">ok</a></p>", html);
        // Numeric references without a semicolon or with many leading zeros decode as a browser reads them.
        Assert.Equal("<a>l</a><a>m</a>", HtmlSanitizeOperation.Execute("<a href=\"&#106avascript:x\">l</a><a href=\"&#x0000006A;avascript:x\">m</a>").Html);
    }
}
