/*
 * Holds one configuration entry as key and value strings, with pid and sid kept alongside.
 */
using Newtonsoft.Json.Linq;
using System;

namespace print_helper.Api.Bean
{
    public class PrintHelperConfig
    {
        public String pid { get; set; }
        public String sid { get; set; }
        public String configKey { get; set; }
        public String configValue { get; set; }

    }
}
