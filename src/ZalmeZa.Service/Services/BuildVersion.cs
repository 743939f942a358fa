/*
 * Builds a readable build banner and a compact version/date string from the running executable's
 * file version and last-write time. Both methods follow the same steps: read FileVersionInfo for
 * Environment.ProcessPath, parse the build part, rebuild the file's last-write instant in UTC,
 * then convert it to the "Pacific Standard Time" zone and format it as yyyy/MM/dd HH:mm:ss.
 * Neither method throws, because any failure is swallowed and a fallback string is returned.
 */
using System.Diagnostics;

namespace ZalmeZa.Service.Services;

/// <summary>
/// Class BuildVersion.
/// </summary>
public class BuildVersion
{
    /// <summary>
    /// Gets the build version text.
    /// </summary>
    /// <param name="inDocker">if set to <c>true</c> [in docker].</param>
    /// <param name="environment">The environment name (from IHostEnvironment.EnvironmentName).</param>
    /// <returns>System.String.</returns>
    public string GetBuildVersionText(bool inDocker, string environment)
    {
        // Stays empty unless every step succeeds, so callers get an empty string on any failure.
        string buildData = string.Empty;

        try
        {
            FileVersionInfo fi = FileVersionInfo.GetVersionInfo(Environment.ProcessPath!);
            string? apiVersion = fi.FileVersion;

            string target = Environment.ProcessPath!;
            string buildPart = fi.FileBuildPart.ToString();

            // The build part is read as decimal text. Fewer than five digits makes Substring
            // throw, which lands in the catch and gives the empty result. For example, 24123 gives
            // 123 here and 24 on the next line.
            int lastDayOfYear = Convert.ToInt32(buildPart.Substring(2, 3));
            int year = Convert.ToInt32(buildPart.Substring(0, 2));
            DateTime firstDayOfYear = Convert.ToDateTime("1/1/" + year.ToString());

            string fileLWTLong = File.GetLastWriteTime(target).ToLongTimeString();
            string fileLWTShort = File.GetLastWriteTime(target).ToShortDateString();

            // The local last-write time is round-tripped through culture-formatted strings and
            // then converted to UTC. Only its time of day is used below.
            DateTime parsedDateTime = DateTime.Parse(fileLWTShort + " " + fileLWTLong);
            DateTime parsedUTC = parsedDateTime.ToUniversalTime();

            // Takes the UTC calendar date of the last write and adds the UTC time of day from
            // above, which gives the build instant in UTC.
            DateTime w32time = Convert.ToDateTime(File.GetLastWriteTimeUtc(target).ToShortDateString());
            DateTime time = w32time + new TimeSpan(0, parsedUTC.Hour, parsedUTC.Minute, parsedUTC.Second, parsedUTC.Millisecond);

            // Convert UTC to Pacific Standard Time (PST)
            buildData = TimeZoneInfo.ConvertTimeFromUtc(time, TimeZoneInfo.FindSystemTimeZoneById("Pacific Standard Time")).ToString("yyyy/MM/dd HH:mm:ss");

            buildData = Environment.NewLine + Environment.NewLine + "Api version: " + apiVersion + "     Build Date: " + buildData;

            string message = Environment.NewLine + Environment.NewLine + "System: Native installation, ";

            // The installation label depends only on inDocker, and the environment name is
            // appended as given.
            if (inDocker)
            {
                message = Environment.NewLine + Environment.NewLine + "System: Composed installation, ";
            }

            buildData += message + " " + environment + " environment.";
        }
        catch 
        {
        }

        return buildData;
    }

    /// <summary>
    /// Gets the build version data.
    /// </summary>
    /// <returns>System.String.</returns>
    public string GetBuildVersionData()
    {
        try
        {
            FileVersionInfo fi = FileVersionInfo.GetVersionInfo(Environment.ProcessPath!);

            string? apiVersion = fi.FileVersion;

            string target = Environment.ProcessPath!;
            string buildPart = fi.FileBuildPart.ToString();

            int lastDayOfYear = Convert.ToInt32(buildPart.Substring(2, 3));
            int year = Convert.ToInt32(buildPart.Substring(0, 2));
            DateTime firstDayOfYear = Convert.ToDateTime("1/1/" + year.ToString());

            string fileLWTLong = File.GetLastWriteTime(target).ToLongTimeString();
            string fileLWTShort = File.GetLastWriteTime(target).ToShortDateString();

            DateTime parsedDateTime = DateTime.Parse(fileLWTShort + " " + fileLWTLong);
            DateTime parsedUTC = parsedDateTime.ToUniversalTime();

            DateTime w32time = Convert.ToDateTime(File.GetLastWriteTimeUtc(target).ToShortDateString());
            DateTime time = w32time + new TimeSpan(0, parsedUTC.Hour, parsedUTC.Minute, parsedUTC.Second, parsedUTC.Millisecond);

            // Convert UTC to Pacific Standard Time (PST)
            string buildDate = TimeZoneInfo.ConvertTimeFromUtc(time, TimeZoneInfo.FindSystemTimeZoneById("Pacific Standard Time")).ToString("yyyy/MM/dd HH:mm:ss");

            // A null FileVersion leaves the part before the separator empty.
            return apiVersion + "|" + buildDate;
        }
        catch
        {
        }

        // The failure fallback keeps the same one-separator shape, with both parts empty.
        return "|";
    }
}
