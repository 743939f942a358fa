/*
 * Supplies a fixed table of countries, each with a three-letter code, a display name and an
 * international dialing prefix, as CountryDialCodeDto objects. GetAll builds every entry from
 * literals on each call, so no state is shared between calls and nothing needs to be set up first.
 * The entries are sorted by their three-letter code before being returned, so callers get a stable
 * alphabetical order whatever order the literals are written in. Dialing prefixes are plain
 * strings and are not unique: several countries share one, so the three-letter code is the only
 * field that tells entries apart.
 */
using System.Collections.Generic;
using System.Linq;

namespace ZalmeZa.Test
{
    /// <summary>
    /// Static holder with no fields: all data lives inside GetAll, so there is nothing to
    /// initialize, reset or synchronize between callers.
    /// </summary>
    public static class CountryDialCodeProvider
    {
        /// <summary>
        /// Returns a newly built list of newly created DTOs on every call, so a caller that edits,
        /// removes or re-sorts items changes only its own copy. The next call still gets the full,
        /// sorted table. The cost is that each call allocates the whole table again, so a caller
        /// that needs it repeatedly can keep the result instead of calling again. The method takes
        /// no input, so there is no empty, null or failing-argument case to handle. The result is
        /// never empty while the initializer below holds entries.
        /// </summary>
        public static List<CountryDialCodeDto> GetAll()
        {
            // The order of entries in this initializer does not reach callers, because the return
            // statement re-sorts by Code3. A new entry can be added anywhere in the block without
            // changing where it ends up. Keep Code3 unique when adding one: nothing here checks
            // for duplicates, and two entries with the same code would both be returned side by
            // side. DialCode values are not unique and must not be treated as a key. For example,
            // Canada, United States and Dominican Republic all carry "+1", and Russia and
            // Kazakhstan both carry "+7".
            var list = new List<CountryDialCodeDto>
            {
                new CountryDialCodeDto
                {
                    // Code3 is an upper-case three-letter code and is the sort key used at the end
                    // of GetAll. DialCode always starts with "+" but is free text, not a bare
                    // number. Mexico's value "+52 1" contains a space and a second group of
                    // digits. Code that parses it as an integer or compares it by length should
                    // expect that.
                    Code3 = "CAN",
                    CountryName = "Canada",
                    DialCode = "+1"
                },
                new CountryDialCodeDto
                {
                    Code3 = "USA",
                    CountryName = "United States",
                    DialCode = "+1"
                },
                new CountryDialCodeDto
                {
                    Code3 = "MEX",
                    CountryName = "Mexico",
                    DialCode = "+52 1"
                },
                new CountryDialCodeDto
                {
                    Code3 = "BLZ",
                    CountryName = "Belize",
                    DialCode = "+501"
                },
                new CountryDialCodeDto
                {
                    Code3 = "GTM",
                    CountryName = "Guatemala",
                    DialCode = "+502"
                },
                new CountryDialCodeDto
                {
                    Code3 = "SLV",
                    CountryName = "El Salvador",
                    DialCode = "+503"
                },
                new CountryDialCodeDto
                {
                    Code3 = "HND",
                    CountryName = "Honduras",
                    DialCode = "+504"
                },
                new CountryDialCodeDto
                {
                    Code3 = "NIC",
                    CountryName = "Nicaragua",
                    DialCode = "+505"
                },
                new CountryDialCodeDto
                {
                    Code3 = "CRI",
                    CountryName = "Costa Rica",
                    DialCode = "+506"
                },
                new CountryDialCodeDto
                {
                    Code3 = "PAN",
                    CountryName = "Panama",
                    DialCode = "+507"
                },
                new CountryDialCodeDto
                {
                    Code3 = "CUB",
                    CountryName = "Cuba",
                    DialCode = "+53"
                },
                new CountryDialCodeDto
                {
                    Code3 = "HTI",
                    CountryName = "Haiti",
                    DialCode = "+509"
                },
                new CountryDialCodeDto
                {
                    Code3 = "DOM",
                    CountryName = "Dominican Republic",
                    DialCode = "+1"
                },
                new CountryDialCodeDto
                {
                    Code3 = "ARG",
                    CountryName = "Argentina",
                    DialCode = "+54"
                },
                new CountryDialCodeDto
                {
                    Code3 = "BOL",
                    CountryName = "Bolivia",
                    DialCode = "+591"
                },
                new CountryDialCodeDto
                {
                    Code3 = "BRA",
                    CountryName = "Brazil",
                    DialCode = "+55"
                },
                new CountryDialCodeDto
                {
                    Code3 = "CHL",
                    CountryName = "Chile",
                    DialCode = "+56"
                },
                new CountryDialCodeDto
                {
                    Code3 = "COL",
                    CountryName = "Colombia",
                    DialCode = "+57"
                },
                new CountryDialCodeDto
                {
                    Code3 = "ECU",
                    CountryName = "Ecuador",
                    DialCode = "+593"
                },
                new CountryDialCodeDto
                {
                    Code3 = "PRY",
                    CountryName = "Paraguay",
                    DialCode = "+595"
                },
                new CountryDialCodeDto
                {
                    Code3 = "PER",
                    CountryName = "Peru",
                    DialCode = "+51"
                },
                new CountryDialCodeDto
                {
                    Code3 = "SUR",
                    CountryName = "Suriname",
                    DialCode = "+597"
                },
                new CountryDialCodeDto
                {
                    Code3 = "URY",
                    CountryName = "Uruguay",
                    DialCode = "+598"
                },
                new CountryDialCodeDto
                {
                    Code3 = "VEN",
                    CountryName = "Venezuela",
                    DialCode = "+58"
                },
                new CountryDialCodeDto
                {
                    Code3 = "AUT",
                    CountryName = "Austria",
                    DialCode = "+43"
                },
                new CountryDialCodeDto
                {
                    Code3 = "BEL",
                    CountryName = "Belgium",
                    DialCode = "+32"
                },
                new CountryDialCodeDto
                {
                    Code3 = "CHE",
                    CountryName = "Switzerland",
                    DialCode = "+41"
                },
                new CountryDialCodeDto
                {
                    Code3 = "DEU",
                    CountryName = "Germany",
                    DialCode = "+49"
                },
                new CountryDialCodeDto
                {
                    Code3 = "ESP",
                    CountryName = "Spain",
                    DialCode = "+34"
                },
                new CountryDialCodeDto
                {
                    Code3 = "FRA",
                    CountryName = "France",
                    DialCode = "+33"
                },
                new CountryDialCodeDto
                {
                    Code3 = "GBR",
                    CountryName = "United Kingdom",
                    DialCode = "+44"
                },
                new CountryDialCodeDto
                {
                    Code3 = "IRL",
                    CountryName = "Ireland",
                    DialCode = "+353"
                },
                new CountryDialCodeDto
                {
                    Code3 = "ITA",
                    CountryName = "Italy",
                    DialCode = "+39"
                },
                new CountryDialCodeDto
                {
                    Code3 = "LUX",
                    CountryName = "Luxembourg",
                    DialCode = "+352"
                },
                new CountryDialCodeDto
                {
                    Code3 = "NLD",
                    CountryName = "Netherlands",
                    DialCode = "+31"
                },
                new CountryDialCodeDto
                {
                    Code3 = "PRT",
                    CountryName = "Portugal",
                    DialCode = "+351"
                },
                new CountryDialCodeDto
                {
                    Code3 = "DNK",
                    CountryName = "Denmark",
                    DialCode = "+45"
                },
                new CountryDialCodeDto
                {
                    Code3 = "FIN",
                    CountryName = "Finland",
                    DialCode = "+358"
                },
                new CountryDialCodeDto
                {
                    Code3 = "ISL",
                    CountryName = "Iceland",
                    DialCode = "+354"
                },
                new CountryDialCodeDto
                {
                    Code3 = "NOR",
                    CountryName = "Norway",
                    DialCode = "+47"
                },
                new CountryDialCodeDto
                {
                    Code3 = "SWE",
                    CountryName = "Sweden",
                    DialCode = "+46"
                },
                new CountryDialCodeDto
                {
                    Code3 = "ALB",
                    CountryName = "Albania",
                    DialCode = "+355"
                },
                new CountryDialCodeDto
                {
                    Code3 = "ARM",
                    CountryName = "Armenia",
                    DialCode = "+374"
                },
                new CountryDialCodeDto
                {
                    Code3 = "AZE",
                    CountryName = "Azerbaijan",
                    DialCode = "+994"
                },
                new CountryDialCodeDto
                {
                    Code3 = "BGR",
                    CountryName = "Bulgaria",
                    DialCode = "+359"
                },
                new CountryDialCodeDto
                {
                    Code3 = "BIH",
                    CountryName = "Bosnia and Herzegovina",
                    DialCode = "+387"
                },
                new CountryDialCodeDto
                {
                    Code3 = "BLR",
                    CountryName = "Belarus",
                    DialCode = "+375"
                },
                new CountryDialCodeDto
                {
                    Code3 = "CZE",
                    CountryName = "Czech Republic",
                    DialCode = "+420"
                },
                new CountryDialCodeDto
                {
                    Code3 = "EST",
                    CountryName = "Estonia",
                    DialCode = "+372"
                },
                new CountryDialCodeDto
                {
                    Code3 = "GEO",
                    CountryName = "Georgia",
                    DialCode = "+995"
                },
                new CountryDialCodeDto
                {
                    Code3 = "HRV",
                    CountryName = "Croatia",
                    DialCode = "+385"
                },
                new CountryDialCodeDto
                {
                    Code3 = "HUN",
                    CountryName = "Hungary",
                    DialCode = "+36"
                },
                new CountryDialCodeDto
                {
                    Code3 = "KAZ",
                    CountryName = "Kazakhstan",
                    DialCode = "+7"
                },
                new CountryDialCodeDto
                {
                    Code3 = "LTU",
                    CountryName = "Lithuania",
                    DialCode = "+370"
                },
                new CountryDialCodeDto
                {
                    Code3 = "LVA",
                    CountryName = "Latvia",
                    DialCode = "+371"
                },
                new CountryDialCodeDto
                {
                    Code3 = "MDA",
                    CountryName = "Moldova",
                    DialCode = "+373"
                },
                new CountryDialCodeDto
                {
                    Code3 = "MKD",
                    CountryName = "North Macedonia",
                    DialCode = "+389"
                },
                new CountryDialCodeDto
                {
                    Code3 = "MNE",
                    CountryName = "Montenegro",
                    DialCode = "+382"
                },
                new CountryDialCodeDto
                {
                    Code3 = "POL",
                    CountryName = "Poland",
                    DialCode = "+48"
                },
                new CountryDialCodeDto
                {
                    Code3 = "ROU",
                    CountryName = "Romania",
                    DialCode = "+40"
                },
                new CountryDialCodeDto
                {
                    Code3 = "RUS",
                    CountryName = "Russia",
                    DialCode = "+7"
                },
                new CountryDialCodeDto
                {
                    Code3 = "SRB",
                    CountryName = "Serbia",
                    DialCode = "+381"
                },
                new CountryDialCodeDto
                {
                    Code3 = "SVK",
                    CountryName = "Slovakia",
                    DialCode = "+421"
                },
                new CountryDialCodeDto
                {
                    Code3 = "SVN",
                    CountryName = "Slovenia",
                    DialCode = "+386"
                },
                new CountryDialCodeDto
                {
                    Code3 = "UKR",
                    CountryName = "Ukraine",
                    DialCode = "+380"
                },
                new CountryDialCodeDto
                {
                    Code3 = "ARE",
                    CountryName = "United Arab Emirates",
                    DialCode = "+971"
                },
                new CountryDialCodeDto
                {
                    Code3 = "BHR",
                    CountryName = "Bahrain",
                    DialCode = "+973"
                },
                new CountryDialCodeDto
                {
                    Code3 = "CYP",
                    CountryName = "Cyprus",
                    DialCode = "+357"
                },
                new CountryDialCodeDto
                {
                    Code3 = "IRN",
                    CountryName = "Iran",
                    DialCode = "+98"
                },
                new CountryDialCodeDto
                {
                    Code3 = "IRQ",
                    CountryName = "Iraq",
                    DialCode = "+964"
                },
                new CountryDialCodeDto
                {
                    Code3 = "ISR",
                    CountryName = "Israel",
                    DialCode = "+972"
                },
                new CountryDialCodeDto
                {
                    Code3 = "JOR",
                    CountryName = "Jordan",
                    DialCode = "+962"
                },
                new CountryDialCodeDto
                {
                    Code3 = "KWT",
                    CountryName = "Kuwait",
                    DialCode = "+965"
                },
                new CountryDialCodeDto
                {
                    Code3 = "LBN",
                    CountryName = "Lebanon",
                    DialCode = "+961"
                },
                new CountryDialCodeDto
                {
                    Code3 = "OMN",
                    CountryName = "Oman",
                    DialCode = "+968"
                },
                new CountryDialCodeDto
                {
                    Code3 = "PSE",
                    CountryName = "Palestine",
                    DialCode = "+970"
                },
                new CountryDialCodeDto
                {
                    Code3 = "QAT",
                    CountryName = "Qatar",
                    DialCode = "+974"
                },
                new CountryDialCodeDto
                {
                    Code3 = "SAU",
                    CountryName = "Saudi Arabia",
                    DialCode = "+966"
                },
                new CountryDialCodeDto
                {
                    Code3 = "SYR",
                    CountryName = "Syria",
                    DialCode = "+963"
                },
                new CountryDialCodeDto
                {
                    Code3 = "TUR",
                    CountryName = "Turkey",
                    DialCode = "+90"
                },
                new CountryDialCodeDto
                {
                    Code3 = "YEM",
                    CountryName = "Yemen",
                    DialCode = "+967"
                },
                new CountryDialCodeDto
                {
                    Code3 = "AFG",
                    CountryName = "Afghanistan",
                    DialCode = "+93"
                },
                new CountryDialCodeDto
                {
                    Code3 = "BGD",
                    CountryName = "Bangladesh",
                    DialCode = "+880"
                },
                new CountryDialCodeDto
                {
                    Code3 = "BTN",
                    CountryName = "Bhutan",
                    DialCode = "+975"
                },
                new CountryDialCodeDto
                {
                    Code3 = "IND",
                    CountryName = "India",
                    DialCode = "+91"
                },
                new CountryDialCodeDto
                {
                    Code3 = "LKA",
                    CountryName = "Sri Lanka",
                    DialCode = "+94"
                },
                new CountryDialCodeDto
                {
                    Code3 = "MDV",
                    CountryName = "Maldives",
                    DialCode = "+960"
                },
                new CountryDialCodeDto
                {
                    Code3 = "NPL",
                    CountryName = "Nepal",
                    DialCode = "+977"
                },
                new CountryDialCodeDto
                {
                    Code3 = "PAK",
                    CountryName = "Pakistan",
                    DialCode = "+92"
                },
                new CountryDialCodeDto
                {
                    Code3 = "BRN",
                    CountryName = "Brunei",
                    DialCode = "+673"
                },
                new CountryDialCodeDto
                {
                    Code3 = "CHN",
                    CountryName = "China",
                    DialCode = "+86"
                },
                new CountryDialCodeDto
                {
                    Code3 = "HKG",
                    CountryName = "Hong Kong",
                    DialCode = "+852"
                },
                new CountryDialCodeDto
                {
                    Code3 = "IDN",
                    CountryName = "Indonesia",
                    DialCode = "+62"
                },
                new CountryDialCodeDto
                {
                    Code3 = "JPN",
                    CountryName = "Japan",
                    DialCode = "+81"
                },
                new CountryDialCodeDto
                {
                    Code3 = "KHM",
                    CountryName = "Cambodia",
                    DialCode = "+855"
                },
                new CountryDialCodeDto
                {
                    Code3 = "KOR",
                    CountryName = "South Korea",
                    DialCode = "+82"
                },
                new CountryDialCodeDto
                {
                    Code3 = "LAO",
                    CountryName = "Laos",
                    DialCode = "+856"
                },
                new CountryDialCodeDto
                {
                    Code3 = "MAC",
                    CountryName = "Macau",
                    DialCode = "+853"
                },
                new CountryDialCodeDto
                {
                    Code3 = "MMR",
                    CountryName = "Myanmar",
                    DialCode = "+95"
                },
                new CountryDialCodeDto
                {
                    Code3 = "MYS",
                    CountryName = "Malaysia",
                    DialCode = "+60"
                },
                new CountryDialCodeDto
                {
                    Code3 = "PHL",
                    CountryName = "Philippines",
                    DialCode = "+63"
                },
                new CountryDialCodeDto
                {
                    Code3 = "PRK",
                    CountryName = "North Korea",
                    DialCode = "+850"
                },
                new CountryDialCodeDto
                {
                    Code3 = "SGP",
                    CountryName = "Singapore",
                    DialCode = "+65"
                },
                new CountryDialCodeDto
                {
                    Code3 = "THA",
                    CountryName = "Thailand",
                    DialCode = "+66"
                },
                new CountryDialCodeDto
                {
                    Code3 = "TWN",
                    CountryName = "Taiwan",
                    DialCode = "+886"
                },
                new CountryDialCodeDto
                {
                    Code3 = "VNM",
                    CountryName = "Vietnam",
                    DialCode = "+84"
                },
                new CountryDialCodeDto
                {
                    Code3 = "KGZ",
                    CountryName = "Kyrgyzstan",
                    DialCode = "+996"
                },
                new CountryDialCodeDto
                {
                    Code3 = "MNG",
                    CountryName = "Mongolia",
                    DialCode = "+976"
                },
                new CountryDialCodeDto
                {
                    Code3 = "TJK",
                    CountryName = "Tajikistan",
                    DialCode = "+992"
                },
                new CountryDialCodeDto
                {
                    Code3 = "TKM",
                    CountryName = "Turkmenistan",
                    DialCode = "+993"
                },
                new CountryDialCodeDto
                {
                    Code3 = "UZB",
                    CountryName = "Uzbekistan",
                    DialCode = "+998"
                },
                new CountryDialCodeDto
                {
                    Code3 = "AGO",
                    CountryName = "Angola",
                    DialCode = "+244"
                },
                new CountryDialCodeDto
                {
                    Code3 = "BFA",
                    CountryName = "Burkina Faso",
                    DialCode = "+226"
                },
                new CountryDialCodeDto
                {
                    Code3 = "BDI",
                    CountryName = "Burundi",
                    DialCode = "+257"
                },
                new CountryDialCodeDto
                {
                    Code3 = "BEN",
                    CountryName = "Benin",
                    DialCode = "+229"
                },
                new CountryDialCodeDto
                {
                    Code3 = "BWA",
                    CountryName = "Botswana",
                    DialCode = "+267"
                },
                new CountryDialCodeDto
                {
                    Code3 = "CAF",
                    CountryName = "Central African Republic",
                    DialCode = "+236"
                },
                new CountryDialCodeDto
                {
                    Code3 = "CIV",
                    CountryName = "Ivory Coast",
                    DialCode = "+225"
                },
                new CountryDialCodeDto
                {
                    Code3 = "CMR",
                    CountryName = "Cameroon",
                    DialCode = "+237"
                },
                new CountryDialCodeDto
                {
                    Code3 = "COD",
                    CountryName = "Democratic Republic of the Congo",
                    DialCode = "+243"
                },
                new CountryDialCodeDto
                {
                    Code3 = "COG",
                    CountryName = "Republic of the Congo",
                    DialCode = "+242"
                },
                new CountryDialCodeDto
                {
                    Code3 = "CPV",
                    CountryName = "Cape Verde",
                    DialCode = "+238"
                },
                new CountryDialCodeDto
                {
                    Code3 = "DJI",
                    CountryName = "Djibouti",
                    DialCode = "+253"
                },
                new CountryDialCodeDto
                {
                    Code3 = "DZA",
                    CountryName = "Algeria",
                    DialCode = "+213"
                },
                new CountryDialCodeDto
                {
                    Code3 = "EGY",
                    CountryName = "Egypt",
                    DialCode = "+20"
                },
                new CountryDialCodeDto
                {
                    Code3 = "ERI",
                    CountryName = "Eritrea",
                    DialCode = "+291"
                },
                new CountryDialCodeDto
                {
                    Code3 = "ETH",
                    CountryName = "Ethiopia",
                    DialCode = "+251"
                },
                new CountryDialCodeDto
                {
                    Code3 = "GAB",
                    CountryName = "Gabon",
                    DialCode = "+241"
                },
                new CountryDialCodeDto
                {
                    Code3 = "GHA",
                    CountryName = "Ghana",
                    DialCode = "+233"
                },
                new CountryDialCodeDto
                {
                    Code3 = "GIN",
                    CountryName = "Guinea",
                    DialCode = "+224"
                },
                new CountryDialCodeDto
                {
                    Code3 = "GMB",
                    CountryName = "Gambia",
                    DialCode = "+220"
                },
                new CountryDialCodeDto
                {
                    Code3 = "GNB",
                    CountryName = "Guinea-Bissau",
                    DialCode = "+245"
                },
                new CountryDialCodeDto
                {
                    Code3 = "GNQ",
                    CountryName = "Equatorial Guinea",
                    DialCode = "+240"
                },
                new CountryDialCodeDto
                {
                    Code3 = "KEN",
                    CountryName = "Kenya",
                    DialCode = "+254"
                },
                new CountryDialCodeDto
                {
                    Code3 = "LBR",
                    CountryName = "Liberia",
                    DialCode = "+231"
                },
                new CountryDialCodeDto
                {
                    Code3 = "LBY",
                    CountryName = "Libya",
                    DialCode = "+218"
                },
                new CountryDialCodeDto
                {
                    Code3 = "LSO",
                    CountryName = "Lesotho",
                    DialCode = "+266"
                },
                new CountryDialCodeDto
                {
                    Code3 = "MAR",
                    CountryName = "Morocco",
                    DialCode = "+212"
                },
                new CountryDialCodeDto
                {
                    Code3 = "MDG",
                    CountryName = "Madagascar",
                    DialCode = "+261"
                },
                new CountryDialCodeDto
                {
                    Code3 = "MLI",
                    CountryName = "Mali",
                    DialCode = "+223"
                },
                new CountryDialCodeDto
                {
                    Code3 = "MOZ",
                    CountryName = "Mozambique",
                    DialCode = "+258"
                },
                new CountryDialCodeDto
                {
                    Code3 = "MRT",
                    CountryName = "Mauritania",
                    DialCode = "+222"
                },
                new CountryDialCodeDto
                {
                    Code3 = "MUS",
                    CountryName = "Mauritius",
                    DialCode = "+230"
                },
                new CountryDialCodeDto
                {
                    Code3 = "MWI",
                    CountryName = "Malawi",
                    DialCode = "+265"
                },
                new CountryDialCodeDto
                {
                    Code3 = "NAM",
                    CountryName = "Namibia",
                    DialCode = "+264"
                },
                new CountryDialCodeDto
                {
                    Code3 = "NER",
                    CountryName = "Niger",
                    DialCode = "+227"
                },
                new CountryDialCodeDto
                {
                    Code3 = "NGA",
                    CountryName = "Nigeria",
                    DialCode = "+234"
                },
                new CountryDialCodeDto
                {
                    Code3 = "RWA",
                    CountryName = "Rwanda",
                    DialCode = "+250"
                },
                new CountryDialCodeDto
                {
                    Code3 = "SDN",
                    CountryName = "Sudan",
                    DialCode = "+249"
                },
                new CountryDialCodeDto
                {
                    Code3 = "SEN",
                    CountryName = "Senegal",
                    DialCode = "+221"
                },
                new CountryDialCodeDto
                {
                    Code3 = "SLE",
                    CountryName = "Sierra Leone",
                    DialCode = "+232"
                },
                new CountryDialCodeDto
                {
                    Code3 = "SOM",
                    CountryName = "Somalia",
                    DialCode = "+252"
                },
                new CountryDialCodeDto
                {
                    Code3 = "SWZ",
                    CountryName = "Eswatini (Swaziland)",
                    DialCode = "+268"
                },
                new CountryDialCodeDto
                {
                    Code3 = "TCD",
                    CountryName = "Chad",
                    DialCode = "+235"
                },
                new CountryDialCodeDto
                {
                    Code3 = "TGO",
                    CountryName = "Togo",
                    DialCode = "+228"
                },
                new CountryDialCodeDto
                {
                    Code3 = "TUN",
                    CountryName = "Tunisia",
                    DialCode = "+216"
                },
                new CountryDialCodeDto
                {
                    Code3 = "TZA",
                    CountryName = "Tanzania",
                    DialCode = "+255"
                },
                new CountryDialCodeDto
                {
                    Code3 = "UGA",
                    CountryName = "Uganda",
                    DialCode = "+256"
                },
                new CountryDialCodeDto
                {
                    Code3 = "ZAF",
                    CountryName = "South Africa",
                    DialCode = "+27"
                },
                new CountryDialCodeDto
                {
                    Code3 = "ZMB",
                    CountryName = "Zambia",
                    DialCode = "+260"
                },
                new CountryDialCodeDto
                {
                    Code3 = "ZWE",
                    CountryName = "Zimbabwe",
                    DialCode = "+263"
                },
                new CountryDialCodeDto
                {
                    Code3 = "AUS",
                    CountryName = "Australia",
                    DialCode = "+61"
                },
                new CountryDialCodeDto
                {
                    Code3 = "FJI",
                    CountryName = "Fiji",
                    DialCode = "+679"
                },
                new CountryDialCodeDto
                {
                    Code3 = "FSM",
                    CountryName = "Micronesia",
                    DialCode = "+691"
                },
                new CountryDialCodeDto
                {
                    Code3 = "KIR",
                    CountryName = "Kiribati",
                    DialCode = "+686"
                },
                new CountryDialCodeDto
                {
                    Code3 = "MHL",
                    CountryName = "Marshall Islands",
                    DialCode = "+692"
                },
                new CountryDialCodeDto
                {
                    Code3 = "NRU",
                    CountryName = "Nauru",
                    DialCode = "+674"
                },
                new CountryDialCodeDto
                {
                    Code3 = "NZL",
                    CountryName = "New Zealand",
                    DialCode = "+64"
                },
                new CountryDialCodeDto
                {
                    Code3 = "PNG",
                    CountryName = "Papua New Guinea",
                    DialCode = "+675"
                },
                new CountryDialCodeDto
                {
                    Code3 = "SLB",
                    CountryName = "Solomon Islands",
                    DialCode = "+677"
                },
                new CountryDialCodeDto
                {
                    Code3 = "TON",
                    CountryName = "Tonga",
                    DialCode = "+676"
                },
                new CountryDialCodeDto
                {
                    Code3 = "TUV",
                    CountryName = "Tuvalu",
                    DialCode = "+688"
                },
                new CountryDialCodeDto
                {
                    Code3 = "VUT",
                    CountryName = "Vanuatu",
                    DialCode = "+678"
                },
                new CountryDialCodeDto
                {
                    Code3 = "WSM",
                    CountryName = "Samoa",
                    DialCode = "+685"
                }
            };

            // OrderBy sorts by Code3 with the default string comparer, and ToList turns the sorted
            // sequence into a new List that the caller owns. For these upper-case letter codes
            // that gives plain alphabetical order. The A codes, for example, come out as AFG, AGO,
            // ALB, ARE, ARG, ARM, AUS, AUT, AZE, and the table ends with ZAF, ZMB, ZWE. OrderBy is
            // a stable sort, so if two entries ever shared a Code3 they would keep their relative
            // order from the initializer.
            return list.OrderBy(x => x.Code3).ToList();
        }
    }
}
