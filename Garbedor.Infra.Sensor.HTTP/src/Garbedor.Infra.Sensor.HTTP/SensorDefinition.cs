/*
 * Holds the settings for one HTTP check: the target URL, method, expected status code, user agent,
 * request body and content type, redirect behaviour, content patterns, and optional limits on
 * total time and downloaded bytes. Only properties marked as data members are serialized, each
 * under a short key name, and the Location and HideInEditor attributes place fields in the editor
 * or keep them out of it. The pattern list is stored as a JSON string in MatchPattern, and
 * PatternMatches converts that string to and from a typed list. The constructor clears every limit
 * and turns redirects on, and Examples builds a fresh set of sample definitions each time it is
 * read.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using System.Linq;
using System.Net;
using System.Runtime.InteropServices;
using System.Runtime.Serialization;

using Garbedor.Infra.Shared;
using Garbedor.Infra.SensorHelper;
using Garbedor.Shared.Messaging;

namespace Garbedor.Infra.Sensor.HTTP
{
    /// <summary>
    /// Because the class is a data contract, only properties carrying DataMember are serialized.
    /// PatternMatches has no DataMember, so pattern data is stored only through the MatchPattern
    /// string. The Guid attribute gives the type a fixed identifier that does not change when the
    /// class is renamed or moved. Renaming a DataMember key such as "U" or "TO" changes the
    /// serialized form, so definitions saved under the old key would no longer fill that property.
    /// </summary>
    [Guid("609899DB-EAAF-4777-95A1-693720D5E44A")]
    [DataContract]
    public class HTTPSensorDefinition : DefinitionBase
    {
        /// <summary>
        /// Gets and sets Url property
        /// </summary>
        [Required]
        [StringLength(2000)]
        [DataMember(Name = "U")]
        [DataTypeUrl]
        public string URL { get; set; }

        /// <summary>
        /// Gets and sets Method property
        /// </summary>
        [DataMember(Name = "ME")]
        public HttpSensorMethod Method { get; set; }

        /// <summary>
        /// Gets and sets Expected HTTP Status Code property
        /// </summary>
        [DataMember(Name = "ESC")]
        public HttpStatusCode ExpectedHttpStatusCode { get; set; }

        /// <summary>
        /// Gets and sets User Agent property
        /// </summary>
        [DataMember(Name = "UA")]
        [DataType("StringLengthLong")]
        public string UserAgent { get; set; }

        /// <summary>
        /// Gets and sets PostData property
        /// </summary>
        [DataMember(Name = "PD")]
        [DataType(System.ComponentModel.DataAnnotations.DataType.MultilineText)]
        [Location(Tab = "AdvancedTab", Section = "RequestDetailsSection", Ordinal = 2)]
        public string PostData { get; set; }

        /// <summary>
        /// Gets and sets Content Type property
        /// </summary>
        [DataMember(Name = "CT")]
        [Location(Tab = "AdvancedTab", Section = "RequestDetailsSection", Ordinal = 3)]
        public string ContentType { get; set; }

        /// <summary>
        /// Gets and sets AllowAutomaticRedirect property
        /// </summary>
        [DataMember(Name = "AAR")]
        public bool AllowAutomaticRedirect { get; set; }

        /// <summary>
        /// Gets and sets Match Pattern property
        /// </summary>
        [DataMember(Name = "MP")]
        [DataType("PatternMatchList")]
        public string MatchPattern { get; set; }

        /// <summary>
        /// Gets and sets value for the maximum total time of the sensor request before setting WARNING status
        /// Value 0 or null = no level
        /// Value 1 or higher is valid
        /// </summary>
        [DataMember(Name = "TWL")]
        [Location(Tab = "AdvancedTab", Section = "LevelsSection", Ordinal = 1)]
        public int? TotalTimeValueTooHighWarningLevel { get; set; }

        /// <summary>
        /// Gets and sets value for the maximum total time of the sensor request before setting ERROR status
        /// Value 0 or null = no level
        /// Value 1 or higher is valid
        /// </summary>
        [DataMember(Name = "TEL")]
        [Location(Tab = "AdvancedTab", Section = "LevelsSection", Ordinal = 2)]
        public int? TotalTimeValueTooHighErrorLevel { get; set; }

        /// <summary>
        /// Gets and sets value for the minimum amount of total bytes downloaded before setting WARNING status
        /// Value 0 or null = no level
        /// Value 1 or higher is valid
        /// </summary>
        [DataMember(Name = "BWL1")]
        [Location(Tab = "AdvancedTab", Section = "LevelsSection", Ordinal = 3)]
        public int? TotalBytesValueTooLowWarningLevel { get; set; }

        /// <summary>
        /// Gets and sets value for the minimum amount of total bytes downloaded before ERROR status
        /// Value 0 or null = no level
        /// Value 1 or higher is valid
        /// </summary>
        [DataMember(Name = "BEL1")]
        [Location(Tab = "AdvancedTab", Section = "LevelsSection", Ordinal = 4)]
        public int? TotalBytesValueTooLowErrorLevel { get; set; }

        /// <summary>
        /// Gets and sets value for the maximum amount of total bytes downloaded before setting WARNING status
        /// Value 0 or null = no level
        /// Value 1 or higher is valid
        /// </summary>
        [DataMember(Name = "BWL2")]
        [Location(Tab = "AdvancedTab", Section = "LevelsSection", Ordinal = 5)]
        public int? TotalBytesValueTooHighWarningLevel { get; set; }

        /// <summary>
        /// Gets and sets value for the maximum amount of total bytes downloaded before setting ERROR status
        /// Value 0 or null = no level
        /// Value 1 or higher is valid
        /// </summary>
        [DataMember(Name = "BEL2")]
        [Location(Tab = "AdvancedTab", Section = "LevelsSection", Ordinal = 6)]
        public int? TotalBytesValueTooHighErrorLevel { get; set; }

        /// <summary>
        /// Typed view over the MatchPattern JSON string. It has no DataMember, so it is never
        /// serialized; it only reads and writes MatchPattern. HideInEditor keeps it out of the
        /// editor, so the editor works on the raw MatchPattern string instead. Code that needs the
        /// patterns as objects should go through this property rather than parse MatchPattern
        /// itself.
        /// </summary>
        [HideInEditor]
        public List<PatternMatch> PatternMatches
        {
            // Parses MatchPattern again on every read, so the result reflects the current string.
            // Because the stored form is an immutable string, editing the returned list in place
            // does not change MatchPattern. To keep a change, assign the edited list back through
            // the setter.
            get
            {
                // Only a SerializationException from the JSON parse is caught here; any other
                // exception type passes to the caller. What an empty or null MatchPattern parses
                // to is decided by JsonEngine.FromJson, not by this getter.
                try {
                    return JsonEngine.FromJson<List<PatternMatch>>(MatchPattern);
                }
                catch (System.Runtime.Serialization.SerializationException)
                {
                    // A null result means the stored string could not be parsed as a pattern list.
                    // Callers must therefore handle null as well as a possibly empty list before
                    // they iterate.
                    return null;
                }
            }
            // Writes the list back into MatchPattern. The stored text is therefore always either
            // an empty string or the JSON form of a filtered list.
            set
            {
                // A null list clears MatchPattern to an empty string rather than null. This
                // differs from assigning an empty list, which stores the JSON text of an empty
                // list.
                if (value == null) {
                    MatchPattern = "";
                    // Returning here keeps the filter below from running on a null list, where
                    // calling Where would throw.
                    return;
                }

                // Drops entries whose Pattern is null, empty or whitespace before storing the
                // list. For example, the patterns "Web Analytics" and "   " are stored as a
                // one-item list holding only "Web Analytics". A list whose patterns are all blank
                // is stored as an empty JSON list. Each element must be non-null, because
                // x.Pattern is read on every element. The examples below assign MatchPattern
                // directly with ToJson, so they skip this filter.
                MatchPattern = value.Where(x => !string.IsNullOrWhiteSpace(x.Pattern)).ToList().ToJson();
            }
        }

        /// <summary>
        /// Gets and sets value for the timeout in milliseconds used when getting the server's response.
        /// </summary>
        [DataMember(Name = "TO")]
        [Range(1, 90000)]
        [SensorValueLimitedBy("SampleFrequency", 1)]
        public int Timeout { get; set; } = 20000;

        /// <summary>
        /// Gets and sets value when true includes http content of the response.
        /// </summary>
        [DataMember(Name = "IHC")]
        public bool IncludeHttpContent { get; set; } = true;

        /// <summary>
        /// Gets and sets the maximum content length in bytes that is included in the sensor report contents.
        /// If the size of the http content exceeds this value the content is truncated.
        /// Default value: 1048579 bytes
        /// </summary>
        [HideInEditor]
        [DataMember(Name = "MCL")]
        public int MaxContentLength { get; set; } = 1048579; //1 Megabyte + 3 for BOM

        /// <summary>
        /// The property initializers run before this body, so a new instance starts with Timeout
        /// 20000, IncludeHttpContent true and MaxContentLength 1048579. Object initializers, such
        /// as those in Examples, run after this body and override whatever it sets.
        /// </summary>
        public HTTPSensorDefinition()
        {
            // All six time and byte limits start as null, which their property documentation
            // defines as "no level", the same meaning as 0. A new definition therefore produces no
            // status from time or size until a limit of 1 or more is set.
            TotalTimeValueTooHighWarningLevel = null;
            TotalTimeValueTooHighErrorLevel = null;
            TotalBytesValueTooLowWarningLevel = null;
            TotalBytesValueTooLowErrorLevel = null;
            TotalBytesValueTooHighWarningLevel = null;
            TotalBytesValueTooHighErrorLevel = null;
            // Without this line the bool would default to false. New definitions therefore follow
            // redirects unless told otherwise. The "REDIRECT FALSE" example turns redirects off in
            // its object initializer and expects HttpStatusCode.Found. The matching example that
            // leaves redirects on expects OK for the same URL and post data.
            AllowAutomaticRedirect = true;
        }

        /// <summary>
        /// Named sample definitions. Each key is a case label. Each tuple holds a base address
        /// string, a second string that is empty in every entry shown, and the definition object
        /// typed as object. The base address may differ from the definition's URL. For example, the
        /// login entries pair ".../Account/Login" with a URL that adds "?ReturnUrl=%2fReport", and
        /// the 404 entries pair the bare host with a "/doesnotexist" path.
        /// </summary>
        public static Dictionary<string, Tuple<string, string, object>> Examples
        {
            // Builds a new dictionary and new definition objects on every read. A caller can
            // change a returned example without affecting later reads, but repeated reads also
            // repeat the allocation.
            get
            {
                // The collection initializer calls Add for each entry, so a duplicate key throws
                // ArgumentException when the getter runs, not at compile time; keep labels unique
                // when adding cases. Every definition goes through the parameterless constructor,
                // so fields an entry leaves unset keep their defaults. For example, "GET Total
                // Bytes too high ERROR" sets only TotalBytesValueTooHighErrorLevel to 500, so both
                // byte warning levels stay null. "GET Total time too high ERROR" sets a warning
                // level of 100 below an error level of 110.
                return new Dictionary<string, Tuple<string, string, object>>
                {
                    {
                        "Normal GET",
                        new Tuple<string, string, object>(
                            "http://www.analytics-demo.example",
                            "",

                            new HTTPSensorDefinition
                            {
                                URL = "http://www.analytics-demo.example",
                                ExpectedHttpStatusCode = HttpStatusCode.OK,
                                Method = HttpSensorMethod.Get,
                                UserAgent = "Mozilla/4.0 (compatible; MSIE 6.0; Windows NT 5.2; .NET CLR 1.0.3705;)",
                            }
                        )
                    },
                    {
                        "Error 404",
                        new Tuple<string, string, object>(
                            "http://www.vendor-site.example",
                            "",

                            new HTTPSensorDefinition
                            {
                                URL = "http://www.vendor-site.example/doesnotexist",
                                ExpectedHttpStatusCode = HttpStatusCode.OK,
                                Method = HttpSensorMethod.Get,
                                UserAgent = string.Empty,
                            }
                        )
                    },
                    {
                        "Unknown site",
                        new Tuple<string, string, object>(
                            "http://www.unknownsite987654321.com",
                            "",

                            new HTTPSensorDefinition
                            {
                                URL = "http://www.unknownsite987654321.com",
                                ExpectedHttpStatusCode = HttpStatusCode.OK,
                                Method = HttpSensorMethod.Get,
                                UserAgent = string.Empty,
                            }
                        )
                    },
                    {
                        "No server behind site",
                        new Tuple<string, string, object>(
                            "http://unknown.vendor-site.example",
                            "",

                            new HTTPSensorDefinition
                            {
                                URL = "http://unknown.vendor-site.example",
                                ExpectedHttpStatusCode = HttpStatusCode.OK,
                                Method = HttpSensorMethod.Get,
                                UserAgent = string.Empty,
                            }
                        )
                    },
                    {
                        "Intranet Site",
                        new Tuple<string, string, object>(
                            "https://sample-target.example",
                            "",

                            new HTTPSensorDefinition
                            {
                                URL = "https://sample-target.example",
                                ExpectedHttpStatusCode = HttpStatusCode.OK,
                                Method = HttpSensorMethod.Get,
                                UserAgent = "Mozilla/4.0 (compatible; MSIE 6.0; Windows NT 5.2; .NET CLR 1.0.3705;)",
                            }
                        )
                    },
                    {
                        "Expected error 404",
                        new Tuple<string, string, object>(
                            "http://www.vendor-site.example",
                            "",

                            new HTTPSensorDefinition
                            {
                                URL = "http://www.vendor-site.example/doesnotexist",
                                ExpectedHttpStatusCode = HttpStatusCode.NotFound,
                                Method = HttpSensorMethod.Get,
                                UserAgent = string.Empty,
                            }
                        )
                    },
                    {
                        "HTTPS site",
                        new Tuple<string, string, object>(
                            "https://www.secure-shop.example",
                            "",

                            new HTTPSensorDefinition
                            {
                                URL = "https://www.secure-shop.example",
                                ExpectedHttpStatusCode = HttpStatusCode.OK,
                                Method = HttpSensorMethod.Get,
                                UserAgent = string.Empty,
                            }
                        )
                    },
                    {
                        "Pattern Match Positive",
                        new Tuple<string, string, object>(
                            "http://www.analytics-demo.example",
                            "",

                            new HTTPSensorDefinition
                            {
                                URL = "http://www.analytics-demo.example",
                                ExpectedHttpStatusCode = HttpStatusCode.OK,
                                Method = HttpSensorMethod.Get,
                                UserAgent = string.Empty,
                                MatchPattern = new List<PatternMatch>
                                {
                                    new PatternMatch { IsPositive = true, Pattern = "Web Analytics" },
                                }.ToJson()
                            }
                        )
                    },
                    {
                        "Pattern Match Negative",
                        new Tuple<string, string, object>(
                            "http://www.analytics-demo.example",
                            "",

                            new HTTPSensorDefinition
                            {
                                URL = "http://www.analytics-demo.example",
                                ExpectedHttpStatusCode = HttpStatusCode.OK,
                                Method = HttpSensorMethod.Get,
                                UserAgent = string.Empty,
                                MatchPattern = new List<PatternMatch>
                                {
                                    new PatternMatch { IsPositive = false, Pattern = "Does not exist-Web Analytics" },
                                }.ToJson()
                            }
                        )
                    },
                    {
                        "Pattern Match Expected Error",
                        new Tuple<string, string, object>(
                            "http://www.analytics-demo.example",
                            "",

                            new HTTPSensorDefinition
                            {
                                URL = "http://www.analytics-demo.example",
                                ExpectedHttpStatusCode = HttpStatusCode.OK,
                                Method = HttpSensorMethod.Get,
                                UserAgent = string.Empty,
                                MatchPattern = new List<PatternMatch>
                                {
                                    new PatternMatch { IsPositive = true, Pattern = "Does not exist-Web Analytics" },
                                }.ToJson()
                            }
                        )
                    },
                    {
                        "GET Total time too high ERROR",
                        new Tuple<string, string, object>(
                            "http://www.analytics-demo.example",
                            "",

                            new HTTPSensorDefinition
                            {
                                URL = "http://www.analytics-demo.example",
                                ExpectedHttpStatusCode = HttpStatusCode.OK,
                                Method = HttpSensorMethod.Get,
                                UserAgent = "Mozilla/4.0 (compatible; MSIE 6.0; Windows NT 5.2; .NET CLR 1.0.3705;)",
                                TotalTimeValueTooHighWarningLevel = 100,
                                TotalTimeValueTooHighErrorLevel = 110,
                            }
                        )
                    },
                    {
                        "GET Total Bytes too high ERROR",
                        new Tuple<string, string, object>(
                            "http://www.analytics-demo.example",
                            "",

                            new HTTPSensorDefinition
                            {
                                URL = "http://www.analytics-demo.example",
                                ExpectedHttpStatusCode = HttpStatusCode.OK,
                                Method = HttpSensorMethod.Get,
                                UserAgent = "Mozilla/4.0 (compatible; MSIE 6.0; Windows NT 5.2; .NET CLR 1.0.3705;)",

                                TotalBytesValueTooHighErrorLevel = 500
                            }
                        )
                    },
                    {
                        "GET + EXTRA HEADERS",
                        new Tuple<string, string, object>(
                            "https://sample-target.example",
                            "",

                            new HTTPSensorDefinition
                            {
                                URL = "https://sample-target.example/headers",
                                ExpectedHttpStatusCode = HttpStatusCode.OK,
                                Method = HttpSensorMethod.Get,
                                UserAgent = "Mozilla/4.0 (compatible; MSIE 6.0; Windows NT 5.2; .NET CLR 1.0.3705;)",
                                MatchPattern = new List<PatternMatch>
                                {
                                    new PatternMatch { IsPositive = true, Pattern = "Nickname=porky" },
                                }.ToJson()
                            }
                        )
                    },
                    {
                        "POST to Login GarbedorInfra.com",
                        new Tuple<string, string, object>(
                            "https://app.monitor-portal.example/Account/Login",
                            "",

                            new HTTPSensorDefinition
                            {
                                URL = "https://app.monitor-portal.example/Account/Login?ReturnUrl=%2fReport",
                                ExpectedHttpStatusCode = HttpStatusCode.OK,
                                Method = HttpSensorMethod.Post,
                                UserAgent = "Mozilla/4.0 (compatible; MSIE 6.0; Windows NT 5.2; .NET CLR 1.0.3705;)",
                                PostData = "UserName=monitor@vendor-site.example&Password=PASSWORD_PLACEHOLDER",
                                ContentType = "application/x-www-form-urlencoded"
                            }
                        )
                    },
                    {
                        "POST to Login GarbedorInfra.com REDIRECT FALSE",
                        new Tuple<string, string, object>(
                            "https://app.monitor-portal.example/Account/Login",
                            "",

                            new HTTPSensorDefinition
                            {
                                URL = "https://app.monitor-portal.example/Account/Login?ReturnUrl=%2fReport",
                                ExpectedHttpStatusCode = HttpStatusCode.Found,
                                Method = HttpSensorMethod.Post,
                                UserAgent = "Mozilla/4.0 (compatible; MSIE 6.0; Windows NT 5.2; .NET CLR 1.0.3705;)",
                                PostData = "UserName=monitor@vendor-site.example&Password=PASSWORD_PLACEHOLDER",
                                ContentType = "application/x-www-form-urlencoded",
                                AllowAutomaticRedirect = false
                            }
                        )
                    },
                    {
                        "POST to test target",
                        new Tuple<string, string, object>(
                            "https://sample-target.example",
                            "",

                            new HTTPSensorDefinition
                            {
                                URL = "https://sample-target.example/post",
                                ExpectedHttpStatusCode = HttpStatusCode.OK,
                                Method = HttpSensorMethod.Post,
                                UserAgent = string.Empty,
                                PostData = "Type=911&Subtype=964&Nickname=porky",
                                ContentType = "application/x-www-form-urlencoded",
                                MatchPattern = new List<PatternMatch>
                                {
                                    new PatternMatch { IsPositive = true, Pattern = "Nickname=porky" },
                                }.ToJson()
                            }
                        )
                    }
                };
            }
        }
    }
}
