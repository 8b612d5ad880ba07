/*
 * Describes an available release: version text, notes, download and change-log links, and an
 * integer MustUpgrade flag.
 */
using System;

namespace print_helper.Api.Bean
{
    public class PrintHelperVersion
    {
        public String Version { get; set; }
        public String Description { get; set; }
        public String DownloadUrl { get; set; }
        public int MustUpgrade { get; set; }
        public String ChangeLogUrl { get; set; }

    }
}
