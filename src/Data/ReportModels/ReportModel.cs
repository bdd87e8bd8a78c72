/*
 * Holds five display strings for one report row: two dates and three values. Every setter passes
 * its backing field by reference to the Set method inherited from BaseViewModel rather than
 * assigning it directly.
 */
using SMLoggerFree.ViewModels;

namespace SMLoggerFree.Data.ReportModels
{
    public class ReportModel : BaseViewModel
    {
        /// <summary>
        /// All five fields are strings, so any formatting of dates or numbers must be done before
        /// they are assigned.
        /// </summary>
        private string _firstDate;
        public string FirstDate
        {
            get => _firstDate;
            set
            {
                Set(ref _firstDate, value);
            }
        }

        private string _secondDate;
        public string SecondDate
        {
            get => _secondDate;
            set
            {
                Set(ref _secondDate, value);
            }
        }

        private string _firstValue;
        public string FirstValue
        {
            get => _firstValue;
            set
            {
                Set(ref _firstValue, value);
            }
        }

        private string _secondValue;
        public string SecondValue
        {
            get => _secondValue;
            set
            {
                Set(ref _secondValue, value);
            }
        }

        private string _thirdValue;
        public string ThirdValue
        {
            get => _thirdValue;
            set
            {
                Set(ref _thirdValue, value);
            }
        }

    }
}
