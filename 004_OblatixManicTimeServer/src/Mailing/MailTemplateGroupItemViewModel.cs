/*
 * Holds one labelled share of a group for a mail, built from a report item as a rounded integer
 * and a one-decimal text.
 */
using Oblatix.ManicTime.Server.Handlers.WebSite.Analytics;
using System;
using System.Globalization;

namespace Oblatix.ManicTime.Server.Mailing
{
    public class MailTemplateGroupItemViewModel
    {
        public string DisplayName { get; set; }

        public string DisplayValue { get; set; }

        public double Percentage { get; set; }

        public MailTemplateGroupItemViewModel()
        {
        }

        public MailTemplateGroupItemViewModel(GroupReportViewModel groupReportItem, string decimalSeparator)
        {
            DisplayName = groupReportItem.DisplayName;

            var numberFormatInfo = new NumberFormatInfo { NumberDecimalSeparator = decimalSeparator };
            // HourPercentage is scaled by 100, and Convert.ToInt32 rounds half to even. For
            // example, 0.1234 gives Percentage 12 and DisplayValue "12.3%", with the caller's
            // decimal separator.
            Percentage = Convert.ToInt32(groupReportItem.HourPercentage * 100);
            DisplayValue = (groupReportItem.HourPercentage * 100).ToString("0.0", numberFormatInfo) + "%";
        }
    }
}
