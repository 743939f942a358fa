/*
 * Holds one country's three-letter code, name and dialing prefix, all defaulting to empty strings.
 */
namespace ZalmeZa.Test
{
    public class CountryDialCodeDto
    {
        public string Code3 { get; set; } = string.Empty;

        public string CountryName { get; set; } = string.Empty;

        public string DialCode { get; set; } = string.Empty;
    }
}
