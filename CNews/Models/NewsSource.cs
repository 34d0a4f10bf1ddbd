/*
 * Identifies a news site from description text: a description containing "6park" or "wenxuecity"
 * sets the matching source type and home link, checked in that order; any other leaves Source at
 * its default and Link null.
 */
using System;
using System.Linq;

namespace CNews.Models
{
    public class NewsSource
    {
        public string Description { get; set; }

        public NewsSourceType Source { get; set; }

        public string Link { get; set; }

        public NewsSource(string description)
        {
            Description = description;
            if (description.Contains("6park"))
            {
                Source = NewsSourceType.SixPark;
                Link = "http://www.6park.com";
            }
            else if (description.Contains("wenxuecity"))
            {
                Source = NewsSourceType.WenxueCity;
                Link = "http://www.wenxuecity.com";
            }
        }
    }
}
