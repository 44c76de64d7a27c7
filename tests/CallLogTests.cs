/*
 * Integration tests for the call log web site, run over HTTP. Each test seeds PostgreSQL tables
 * and fake mp3 files whose content is their own name. It then requests Default.aspx or Logger.aspx
 * and replays WebForms postbacks, carrying over the view state scraped from the previous response.
 * Grid rows and recording links are read out of the returned HTML with regexes. A search is always
 * a GET followed by a POST, because the postback needs the hidden fields that the GET returns.
 */
using System.IO.Compression;
using System.Net;
using System.Text.RegularExpressions;
using Npgsql;
using Xunit;

/// <summary>
/// Drives the running site (run.sh test) over HTTP, with its own rows in PostgreSQL and its own
/// mp3 files under src/Wave; each test uses a day of its own in 2001.
/// </summary>
public class CallLogTests
{
    /// <summary>
    /// Every page path is appended to this base, so SITE_URL must not end in a slash.
    /// </summary>
    static readonly string Site = Environment.GetEnvironmentVariable("SITE_URL") + "/CallLog/";
    /// <summary>
    /// Per the link assertions the site serves this folder as ../Wave/, beside CallLog.
    /// </summary>
    static readonly string Wave = Path.Combine(Environment.GetEnvironmentVariable("SITE_ROOT"), "Wave");
    static readonly HttpClient Http = new HttpClient();
    static readonly NpgsqlDataSource Db = NpgsqlDataSource.Create("Host=" + Environment.GetEnvironmentVariable("PGHOST") +
        ";Database=" + Environment.GetEnvironmentVariable("PGDATABASE") + ";Username=" + Environment.GetEnvironmentVariable("PGUSER"));

    /// <summary>
    /// Values bind in order to $1, $2 and so on, and Npgsql infers each parameter type from the CLR
    /// value.
    /// </summary>
    static void Sql(String strSQL, params object[] values)
    {
        using NpgsqlCommand dbCmd = Db.CreateCommand(strSQL);
        foreach (object value in values)
        {
            dbCmd.Parameters.Add(new NpgsqlParameter { Value = value });
        }
        dbCmd.ExecuteNonQuery();
    }

    static void Day(DateTime day)
    {
        // The half-open range covers one whole day, so a row at the next midnight survives.
        Sql("delete from call_log where dt >= $1 and dt < $2", day, day.AddDays(1));
    }

    static void Call(DateTime dt, int ch, String ext, String type, String name = "", String caller = "", String called = "", String remarks = "")
    {
        // The column order puts type seventh, after called, though Call takes it fourth. The
        // channel is sent as decimal, not int.
        Sql("insert into call_log values ($1, $2, $3, $4, $5, $6, $7, $8)", dt, (decimal)ch, ext, name, caller, called, type, remarks);
    }

    static void Mp3(String name)
    {
        // The first eight characters are the date folder, so "20010101-10-00-00-1-201" is written
        // to Wave/20010101.
        Directory.CreateDirectory(Path.Combine(Wave, name.Substring(0, 8)));
        File.WriteAllText(Path.Combine(Wave, name.Substring(0, 8), name + ".mp3"), name);
    }

    static async Task<String> Post(String page, String html, params (String, String)[] fields)
    {
        List<KeyValuePair<String, String>> form = new List<KeyValuePair<String, String>>();
        // Only these two hidden fields are copied. The pattern expects name, id and value in that
        // attribute order, and HtmlDecode undoes the attribute encoding.
        foreach (Match m in Regex.Matches(html, "name=\"(__VIEWSTATE|__EVENTVALIDATION)\" id=\"\\w+\" value=\"([^\"]*)\""))
        {
            form.Add(new(m.Groups[1].Value, WebUtility.HtmlDecode(m.Groups[2].Value)));
        }
        foreach ((String name, String value) in fields)
        {
            form.Add(new(name, value));
        }
        HttpRequestMessage request = new HttpRequestMessage(HttpMethod.Post, Site + page) { Content = new FormUrlEncodedContent(form) };
        if (page == "Logger.aspx")
        {
            // Logger posts are UpdatePanel partial postbacks, and this header asks the server for
            // a delta response.
            request.Headers.Add("X-MicrosoftAjax", "Delta=true");
        }
        HttpResponseMessage response = await Http.SendAsync(request);
        Assert.Equal(HttpStatusCode.OK, response.StatusCode);
        return await response.Content.ReadAsStringAsync();
    }

    static (String, String)[] Dates(DateTime day)
    {
        // For 4 January 2001 this yields "04/01/2001 00:00:00" and "04/01/2001 23:59:00", the same
        // format as the page's default values.
        return new[] { ("txtStartDate", day.ToString("dd/MM/yyyy") + " 00:00:00"), ("txtEndDate", day.ToString("dd/MM/yyyy") + " 23:59:00") };
    }

    static async Task<String> Query(DateTime day, params (String, String)[] filters)
    {
        String html = await Http.GetStringAsync(Site + "Default.aspx");
        // Filters follow the dates, and btnQuery tells the page which button was clicked.
        return await Post("Default.aspx", html, Dates(day).Concat(filters).Append(("btnQuery", "Query")).ToArray());
    }

    // Channel and extension of each row, in channel order.
    static String[] Rows(String html)
    {
        // One cell is skipped after the checkbox. Sorting is textual, so it matches channel order
        // only while channels are single digits.
        return Regex.Matches(html, "chkSelect[^>]*/></td><td>[^<]*</td><td>(\\d+)</td><td>([^<]*)</td>")
            .Select(m => m.Groups[1].Value + ":" + m.Groups[2].Value.Trim()).OrderBy(r => r).ToArray();
    }

    static String[] Links(String html)
    {
        return Regex.Matches(html, "lnkFilePath_\\d+\" href=\"([^\"]*)\"").Select(m => m.Groups[1].Value).OrderBy(l => l).ToArray();
    }

    [Fact]
    public async Task SearchShowsTodayThenTheDaysCallsWithLinksOnlyToPlayableRecordings()
    {
        String html = await Http.GetStringAsync(Site + "Default.aspx");
        // With no query posted, the form defaults to today's full day.
        Assert.Contains("value=\"" + DateTime.Today.ToString("dd/MM/yyyy") + " 00:00:00\"", html);
        Assert.Contains("value=\"" + DateTime.Today.ToString("dd/MM/yyyy") + " 23:59:00\"", html);

        DateTime day = new DateTime(2001, 1, 1);
        Day(day);
        // The channel 4 call sits at midnight of the next day, which that day's Day call clears.
        // The query must exclude it through the 23:59 bound.
        Day(day.AddDays(1));
        Call(day.AddHours(10), 1, "201", "I");
        Call(day.AddHours(10), 2, "202", "M");
        Call(day.AddHours(10), 3, "203", "I");
        Call(day.AddDays(1), 4, "204", "I");
        Mp3("20010101-10-00-00-1-201");
        Mp3("20010101-10-00-00-2-202");

        html = await Query(day);
        Assert.Contains("Result(s)", html);
        Assert.Equal(new[] { "1:201", "2:202", "3:203" }, Rows(html));
        Assert.Equal(new[] { "../Wave/20010101/20010101-10-00-00-1-201.mp3" }, Links(html));
    }

    [Fact]
    public async Task SearchWithNoMatchSaysSoWithoutAGrid()
    {
        // This relies on no rows existing for that day.
        String html = await Query(new DateTime(1990, 1, 1));
        Assert.Contains("No Result(s) found", html);
        Assert.DoesNotContain("id=\"GridView1\"", html);
    }

    [Fact]
    public async Task DownloadZipsTheCheckedRowsExistingRecordings()
    {
        DateTime day = new DateTime(2001, 1, 3);
        Day(day);
        Call(day.AddHours(10), 1, "201", "I");
        Call(day.AddHours(10), 2, "202", "I");
        Mp3("20010103-10-00-00-1-201");

        String html = await Query(day);
        // ctl02 and ctl03 are the checkboxes of the first and second data rows, and the dates are
        // sent again with the download.
        html = await Post("Default.aspx", html, Dates(day).Concat(new[] { ("GridView1$ctl02$chkSelect", "on"), ("GridView1$ctl03$chkSelect", "on"), ("btnDownload", "Download") }).ToArray());
        // The response carries a script that sends the browser to the generated zip, and this
        // captures its relative path.
        String zip = Regex.Match(html, "document.location.href = '(ZippedFiles/[^']+\\.zip)'").Groups[1].Value;

        using ZipArchive archive = new ZipArchive(await Http.GetStreamAsync(Site + zip));
        // Both rows were checked, but only channel 1 has a file, so the archive holds a single
        // entry.
        ZipArchiveEntry entry = Assert.Single(archive.Entries);
        Assert.Equal("20010103-10-00-00-1-201.mp3", entry.Name);
        Assert.Equal("20010103-10-00-00-1-201", new StreamReader(entry.Open()).ReadToEnd());
    }

    [Fact]
    public async Task ChannelFromAloneIsOneChannelToAloneAnUpperBoundBothARange()
    {
        DateTime day = new DateTime(2001, 1, 4);
        Day(day);
        Call(day, 1, "201", "I");
        Call(day, 2, "201", "I");
        Call(day, 3, "201", "I");

        Assert.Equal(new[] { "2:201" }, Rows(await Query(day, ("txtChNoFrom", "2"))));
        Assert.Equal(new[] { "1:201", "2:201" }, Rows(await Query(day, ("txtChNoTo", "2"))));
        Assert.Equal(new[] { "2:201", "3:201" }, Rows(await Query(day, ("txtChNoFrom", "2"), ("txtChNoTo", "3"))));
    }

    [Fact]
    public async Task ExtensionFromAloneIsOneExtensionToAloneAnUpperBoundBothARangeAsText()
    {
        DateTime day = new DateTime(2001, 1, 5);
        Day(day);
        Call(day, 1, "10", "I");
        Call(day, 2, "201", "I");
        Call(day, 3, "9", "I");

        // Extensions compare as text: "10" < "201" < "9", so the range "2" to "9" takes "201" and
        // "9" but not "10".
        Assert.Equal(new[] { "2:201" }, Rows(await Query(day, ("txtExtnNoFrom", "201"))));
        Assert.Equal(new[] { "1:10", "2:201" }, Rows(await Query(day, ("txtExtnNoTo", "201"))));
        Assert.Equal(new[] { "2:201", "3:9" }, Rows(await Query(day, ("txtExtnNoFrom", "2"), ("txtExtnNoTo", "9"))));
    }

    [Fact]
    public async Task RecordingNameFallsBackFromPhoneNameToCallerCalledAndRemarks()
    {
        DateTime day = new DateTime(2001, 1, 6);
        Day(day);
        for (int ch = 1; ch <= 3; ch++)
        {
            Call(day.AddHours(10), ch, "201", "I", "Desk", "555", "666", "note");
        }
        // The three files try the forms name alone, name with caller, called and remarks, and
        // caller, called and remarks without the name. Each channel must link to the one file
        // present for it.
        Mp3("20010106-10-00-00-1-201-Desk");
        Mp3("20010106-10-00-00-2-201-Desk-555-666-note");
        Mp3("20010106-10-00-00-3-201-555-666-note");

        Assert.Equal(new[] {
            "../Wave/20010106/20010106-10-00-00-1-201-Desk.mp3",
            "../Wave/20010106/20010106-10-00-00-2-201-Desk-555-666-note.mp3",
            "../Wave/20010106/20010106-10-00-00-3-201-555-666-note.mp3" }, Links(await Query(day)));
    }

    [Fact]
    public async Task TimerTickColoursRecordingChannelsByCallType()
    {
        // Channels 91 to 93 are cleared first so that reruns do not insert duplicates.
        Sql("delete from status_list where c_no >= 91 and c_no <= 93");
        Sql("insert into status_list values (91, 'Recording Call', 'I'), (92, 'Recording Call', 'O'), (93, 'Idle', 'I')");

        String html = await Http.GetStringAsync(Site + "Logger.aspx");
        // These fields imitate the ScriptManager async postback that Timer1 fires for
        // UpdatePanel1.
        html = await Post("Logger.aspx", html, ("__EVENTTARGET", "Timer1"), ("__EVENTARGUMENT", ""), ("__ASYNCPOST", "true"), ("ScriptManager1", "UpdatePanel1|Timer1"));
        Assert.Matches("<tr style=\"background-color:Lime;\">\\s*<td>91</td>", html);
        Assert.Matches("<tr style=\"background-color:Yellow;\">\\s*<td>92</td>", html);
        Assert.Matches("<tr>\\s*<td>93</td>", html);
    }
}
