// Stand-in for the LiveCharts.Wpf library (not served by NuGet here): only the AngularGauge that
// the speed test uses, shown as a bar.
using System.Windows.Controls;

namespace LiveCharts.Wpf
{
    /// <summary>
    /// Shows Value within FromValue..ToValue.
    /// </summary>
    public class AngularGauge : ProgressBar
    {
        public double FromValue
        {
            get { return Minimum; }
            set { Minimum = value; }
        }

        public double ToValue
        {
            get { return Maximum; }
            set { Maximum = value; }
        }
    }
}
