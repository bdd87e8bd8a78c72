/*
 * Holds shared UI state as one bindable object: flags for which read operation is running, the
 * chosen report type, six report result collections, twelve text limit values, a selected device
 * and a server address. Every property setter stores its value and then raises PropertyChanged, so
 * bound views refresh. The report type is the one piece of linked state: setting
 * SelectedReportType also raises change events for six derived flags whose getters compare that
 * string against fixed texts. Those texts appear in the default value, the reportTypes keys,
 * ReportTypesList and the getters, and must stay identical in all four.
 */
using MvvmHelpers;
using SMLoggerFree.Data.ReportModels;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Runtime.CompilerServices;

namespace SMLoggerFree.Data
{
	/// <summary>
	/// Change notification comes only from the two raise methods at the end of the class.
	/// </summary>
	public class CommonConfig : INotifyPropertyChanged
	{
		/// <summary>
		/// The three Is...Active flags are independent here; setting one never clears the others.
		/// </summary>
		public bool IsReadAllParametersActive 
		{ 
			get { return isReadAllParametersActive; } 
			set 
			{
				isReadAllParametersActive = value;
				OnPropertyChanged();
			}
		}
		public bool IsReadWriteActive
		{
			get { return isReadWriteActive; }
			set
			{
				isReadWriteActive = value;
				OnPropertyChanged();
			}
		}
		public bool IsReadReportActive
		{
			get { return isReadReportActive; }
			set
			{
				isReadReportActive = value;
				OnPropertyChanged();
			}
		}

		#region ReportTypes Logic
		/// <summary>
		/// The six extra names must be raised because those flags store no state of their own that
		/// changes, so without these calls a view bound to them would keep showing the old
		/// selection. Each name is a string literal and must match its property name exactly, since
		/// OnPropertyChanged2 does not use CallerMemberName. Setting the same value again still
		/// raises all seven events.
		/// </summary>
		public string SelectedReportType 
		{
			get => selectedReportType;
			set
			{
				selectedReportType = value;
				OnPropertyChanged();
				OnPropertyChanged2("SelectedReportOverVoltage");
				OnPropertyChanged2("SelectedReportLowVoltage");
				OnPropertyChanged2("SelectedReportOverStrength");
				OnPropertyChanged2("SelectedReportLowStrength");
				OnPropertyChanged2("SelectedReportOverPower");
				OnPropertyChanged2("SelectedReportLowPower");
			}
		}
		private bool isReadAllParametersActive = false;
		private bool isReadWriteActive = false;
		private bool isReadReportActive = false;
		/// <summary>
		/// The default equals the first entry of ReportTypesList, so at start
		/// SelectedReportOverVoltage reads true and the other five flags read false.
		/// </summary>
		private string selectedReportType = "Повышенное напряжение";
		private bool selectedReportOverVoltage = false;
		private bool selectedReportLowVoltage = false;
		private bool selectedReportOverStrength = false;
		private bool selectedReportLowStrength = false;
		private bool selectedReportOverPower = false;
		private bool selectedReportLowPower = false;
		/// <summary>
		/// Public mutable field, so edits to it raise no change events. Its keys are the same six
		/// texts as ReportTypesList, and a lookup by SelectedReportType succeeds only while the
		/// texts match character for character.
		/// </summary>
		public Dictionary<string, byte> reportTypes = new Dictionary<string, byte>()
		{
			{"Повышенное напряжение", 0b0000_1000},
			{"Пониженное напряжение", 0b0000_1001},
			{"Чрезмерная сила тока", 0b0000_1010},
			{"Недостаточная сила тока", 0b0000_1011},
			{"Перегрузка по мощности", 0b0000_1100},
			{"Недостаточная мощность", 0b0000_1101},
		};
		/// <summary>
		/// Builds a fresh list on every read, so changes a caller makes to the returned list are
		/// not kept.
		/// </summary>
		public List<string> ReportTypesList => new List<string>()
		{
			"Повышенное напряжение",
			"Пониженное напряжение",
			"Чрезмерная сила тока",
			"Недостаточная сила тока",
			"Перегрузка по мощности",
			"Недостаточная мощность",
		};
		/// <summary>
		/// The getter recomputes the flag from SelectedReportType on every read and overwrites the
		/// backing field, so the result always follows the selected text and a value passed to the
		/// setter lasts only until the next read. Example: with SelectedReportType set to the
		/// second list entry, this returns false and SelectedReportLowVoltage returns true. The
		/// five flags below follow the same pattern, each with its own text.
		/// </summary>
		public bool SelectedReportOverVoltage
		{
			get 
			{
				if (SelectedReportType == "Повышенное напряжение")
					selectedReportOverVoltage = true;
				else
					selectedReportOverVoltage = false;
				return selectedReportOverVoltage;
			}
			set
			{
				selectedReportOverVoltage = value;
				OnPropertyChanged();
			}
		}
		public bool SelectedReportLowVoltage
		{
			get
			{
				if (SelectedReportType == "Пониженное напряжение")
					selectedReportLowVoltage = true;
				else
					selectedReportLowVoltage = false;
				return selectedReportLowVoltage;
			}
			set
			{
				selectedReportLowVoltage = value;
				OnPropertyChanged();
			}
		}
		public bool SelectedReportOverStrength
		{
			get
			{
				if (SelectedReportType == "Чрезмерная сила тока")
					selectedReportOverStrength = true;
				else
					selectedReportOverStrength = false;
				return selectedReportOverStrength;
			}
			set
			{
				selectedReportOverStrength = value;
				OnPropertyChanged();
			}
		}
		public bool SelectedReportLowStrength
		{
			get
			{
				if (SelectedReportType == "Недостаточная сила тока")
					selectedReportLowStrength = true;
				else
					selectedReportLowStrength = false;
				return selectedReportLowStrength;
			}
			set
			{
				selectedReportLowStrength = value;
				OnPropertyChanged();
			}
		}
		public bool SelectedReportOverPower
		{
			get
			{
				if (SelectedReportType == "Перегрузка по мощности")
					selectedReportOverPower = true;
				else
					selectedReportOverPower = false;
				return selectedReportOverPower;
			}
			set
			{
				selectedReportOverPower = value;
				OnPropertyChanged();
			}
		}
		public bool SelectedReportLowPower
		{
			get
			{
				if (SelectedReportType == "Недостаточная мощность")
					selectedReportLowPower = true;
				else
					selectedReportLowPower = false;
				return selectedReportLowPower;
			}
			set
			{
				selectedReportLowPower = value;
				OnPropertyChanged();
			}
		}

		/// <summary>
		/// Each collection starts empty rather than null, so bindings and item additions work
		/// before any report is loaded.
		/// </summary>
		private ObservableRangeCollection<ReportModel> _overVoltageData = new ObservableRangeCollection<ReportModel>();
		private ObservableRangeCollection<ReportModel> _lowVoltageData = new ObservableRangeCollection<ReportModel>();
		private ObservableRangeCollection<ReportModel> _overStrenghtData = new ObservableRangeCollection<ReportModel>();
		private ObservableRangeCollection<ReportModel> _lowStrenghtData = new ObservableRangeCollection<ReportModel>();
		private ObservableRangeCollection<ReportModel> _overPowerData = new ObservableRangeCollection<ReportModel>();
		private ObservableRangeCollection<ReportModel> _lowPowerData = new ObservableRangeCollection<ReportModel>();
		/// <summary>
		/// Replacing the whole collection raises PropertyChanged for this property; changes to
		/// items inside it rely on the collection's own notifications.
		/// </summary>
		public ObservableRangeCollection<ReportModel> OverVoltageData
		{
			get
			{
				return _overVoltageData;
			}
			set
			{
				_overVoltageData = value;
				OnPropertyChanged();
			}
		}
		public ObservableRangeCollection<ReportModel> LowVoltageData
		{
			get
			{
				return _lowVoltageData;
			}
			set
			{
				_lowVoltageData = value;
				OnPropertyChanged();
			}
		}
		public ObservableRangeCollection<ReportModel> OverStrenghtData
		{
			get
			{
				return _overStrenghtData;
			}
			set
			{
				_overStrenghtData = value;
				OnPropertyChanged();
			}
		}
		public ObservableRangeCollection<ReportModel> LowStrenghtData
		{
			get
			{
				return _lowStrenghtData;
			}
			set
			{
				_lowStrenghtData = value;
				OnPropertyChanged();
			}
		}
		public ObservableRangeCollection<ReportModel> OverPowerData
		{
			get
			{
				return _overPowerData;
			}
			set
			{
				_overPowerData = value;
				OnPropertyChanged();
			}
		}
		public ObservableRangeCollection<ReportModel> LowPowerData
		{
			get
			{
				return _lowPowerData;
			}
			set
			{
				_lowPowerData = value;
				OnPropertyChanged();
			}
		}
		#endregion

		/// <summary>
		/// Twelve integers in a fixed, unsorted order; nothing in this class reads or changes them.
		/// </summary>
		public List<int> limitsAddresses = new List<int>()
		{
			2132, 2134, 2136, 2138, 2128, 2130, 2133, 2135, 2137, 2139, 2129, 2131
		};
		/// <summary>
		/// The limit values are kept as raw strings and start as null; the setters do no parsing or
		/// range check.
		/// </summary>
		private string upperPVValue;
		private string upperPVValueHyperstasis;
		private string lowerPVValue;
		private string lowerPVValueHyperstasis;
		private string upperIAValue;
		private string upperIAValueHyperstasis;
		private string lowerIAValue;
		private string lowerIAValueHyperstasis;
		private string upperUVValue;
		private string upperUVValueHyperstasis;
		private string lowerUVValue;
		private string lowerUVValueHyperstasis;
		private string _selectedDeviceForReports;
		private string gqlServerUrl;

		public string UpperPVValue
		{
			get { return upperPVValue; }
			set { upperPVValue = value; OnPropertyChanged(); }
		}

		public string UpperPVValueHyperstasis
		{
			get { return upperPVValueHyperstasis; }
			set { upperPVValueHyperstasis = value; OnPropertyChanged(); }
		}

		public string LowerPVValue
		{
			get { return lowerPVValue; }
			set { lowerPVValue = value; OnPropertyChanged(); }
		}

		public string LowerPVValueHyperstasis
		{
			get { return lowerPVValueHyperstasis; }
			set { lowerPVValueHyperstasis = value; OnPropertyChanged(); }
		}

		public string UpperIAValue
		{
			get { return upperIAValue; }
			set { upperIAValue = value; OnPropertyChanged(); }
		}

		public string UpperIAValueHyperstasis
		{
			get { return upperIAValueHyperstasis; }
			set { upperIAValueHyperstasis = value; OnPropertyChanged(); }
		}

		public string LowerIAValue
		{
			get { return lowerIAValue; }
			set { lowerIAValue = value; OnPropertyChanged(); }
		}

		public string LowerIAValueHyperstasis
		{
			get { return lowerIAValueHyperstasis; }
			set { lowerIAValueHyperstasis = value; OnPropertyChanged(); }
		}

		public string UpperUVValue
		{
			get { return upperUVValue; }
			set { upperUVValue = value; OnPropertyChanged(); }
		}

		public string UpperUVValueHyperstasis
		{
			get { return upperUVValueHyperstasis; }
			set { upperUVValueHyperstasis = value; OnPropertyChanged(); }
		}

		public string LowerUVValue
		{
			get { return lowerUVValue; }
			set { lowerUVValue = value; OnPropertyChanged(); }
		}

		public string LowerUVValueHyperstasis
		{
			get { return lowerUVValueHyperstasis; }
			set { lowerUVValueHyperstasis = value; OnPropertyChanged(); }
		}

		public string SelectedDeviceForReports
		{
			get { return _selectedDeviceForReports; } 
			set
			{
				_selectedDeviceForReports = value;
				OnPropertyChanged();
			}
		}

		/// <summary>
		/// Stored exactly as given; the setter does no format check.
		/// </summary>
		public string GqlServerUrl
		{
			get { return gqlServerUrl; }
			set { gqlServerUrl = value; OnPropertyChanged(); }
		}

		/// <summary>
		/// Raised by both helpers below; with no subscribers the null-conditional call does
		/// nothing.
		/// </summary>
		public event PropertyChangedEventHandler PropertyChanged;

		/// <summary>
		/// CallerMemberName fills in the calling property's name, so setters call this with no
		/// argument.
		/// </summary>
		protected void OnPropertyChanged([CallerMemberName] string name = null)
		{
			PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
		}

		/// <summary>
		/// Takes the name explicitly so one setter can announce a different property, as
		/// SelectedReportType does for the six flags.
		/// </summary>
		protected void OnPropertyChanged2(string name)
		{
			PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
		}
	}
}
