/*
 * Describes one value read over Modbus: where its registers start, how they are decoded, scaled
 * and rounded, and whether the value is shown and logged. setValue turns raw register words into
 * stringValue using valueType and koeff, and it stamps the read time. stringValueRounded then
 * formats that text for display. Assigning valueType resets readQuantity, the number of registers
 * to read.
 */
using System;
using System.Globalization;
using System.Xml.Serialization;
using SMLoggerFree.Converters;
using System.ComponentModel;

namespace SMLoggerFree.Data
{
    /// <summary>
    /// Параметр, который считывается по протоколу Modbus RTU. 
    /// </summary>
    [Serializable]
    public class ModBusParameter: INotifyPropertyChanged
    {
        public string name { get; set; } //Имя параметра
        public ModBusParameterValueType valueType
        {
            get { return _valueType; }
            set {
                _valueType = value;
                readQuantity = getReadQuantity();
            }
        }    //float - 4 байта данных, int - два байта данных
        public int startAddress { get; set; }    //Адрес регистра, где находится параметр
        private ModBusParameterValueType _valueType;
        public bool displayDashboard { get; set; } = true;
        private bool _hasMinMax=false;
        public int round { get; set; } = 2;
        public string description { get; set; } = "";
        public float minValue { get; set; } = 0;
        public float maxValue { get; set; } = 1000;
        /// <summary>
        /// Overwritten with getReadQuantity's result whenever valueType is assigned.
        /// </summary>
        public int readQuantity = 2;
        public bool writeToFile { get; set; } = true;
        public DateTime valueDateTime;
        public bool hasMinMax
        {
            get { return _hasMinMax; }
            set
            {
                _hasMinMax = value;
                NotifyPropertyChanged();
            }
        }
        public float koeff { get; set; } = 1;
        private string _delayTime = "0";

        public string delayTime {
            get {return _delayTime; }
            set {
                _delayTime = value;
                NotifyPropertyChanged();
            }
                 }

        private string _stringValue = "";
        [XmlIgnore]
        public string stringValue
        {
            get
            {
                return _stringValue;
            }
            set
            {
                _stringValue = value;
                NotifyPropertyChanged();
            }
        }
        
        [XmlIgnore]
        public string stringValueRounded
        {
            // Empty text counts as 0, and a comma separator becomes a dot before parsing with the
            // invariant culture. The number is rounded to round digits, halves away from zero, and
            // printed with the current culture. For example, "12,3456" with round 2 gives 12.35.
            // If parsing fails, or round is outside the 0 to 15 that Math.Round accepts, the raw
            // text is returned.
            get
            {
                try {
                    string value = stringValue;
                    if(value =="")
                    {
                        value = "0";
                    }
                    double rounded = Math.Round(double.Parse(value.Replace(",", "."), CultureInfo.InvariantCulture), round, MidpointRounding.AwayFromZero);
                    return rounded.ToString();
                }
                catch
                {
                    return _stringValue;
                }
            }
        }
        public string[] valuesHistory; //История значений, которые считывает Modbus Poll за один опрос!
        public string unit {get;set;}
        public ModBusParameter() { }

        public event PropertyChangedEventHandler PropertyChanged;
        /// <summary>
        /// Callers pass no name, so the event carries an empty property name, which WPF reads as
        /// every property changed; that is how stringValueRounded refreshes along with stringValue.
        /// </summary>
        private void NotifyPropertyChanged(string propertyName = "")
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }
        /// <summary>
        /// Перевод значения из регистра в тип, поддерживаемый параметром
        /// </summary>
        /// <param name="intValue">Значение из регистра.</param>
        public bool setValue(int[] intValue, int startReadFrom = 0)
        {
            try
            {
                // Decodes from startReadFrom and multiplies numeric types by koeff; DateTime is
                // not scaled. A type outside these cases leaves stringValue as it was.
                switch (valueType)
                {
                    case ModBusParameterValueType.Float:
                        stringValue = (ValuesConverter.fromIntArrayToFloat(intValue, startReadFrom) * koeff).ToString();
                        break;
                    case ModBusParameterValueType.Int:
                        stringValue = (ValuesConverter.fromIntArrayToInt(intValue, startReadFrom) * koeff).ToString();
                        break;
                    case ModBusParameterValueType.Long:
                        stringValue = ((ValuesConverter.fromIntArrayToLong(intValue, startReadFrom)) * koeff).ToString();
                        break;
                    case ModBusParameterValueType.DateTime:
                        stringValue = ValuesConverter.fromIntArrayToDateTime(intValue, startReadFrom).ToString();
                        break;
                    default:
                        break;
                }
                valueDateTime = DateTime.Now;
            }
            catch
            {
                // On any exception the timestamp is not moved.
                return false;
            }
            return true;
        }
        /// <summary>
        /// Registers per type: Int uses 1, DateTime uses 3, and Float, Long or anything else use 2.
        /// </summary>
        public int getReadQuantity()
        {
            switch (valueType)
            {
                case ModBusParameterValueType.Int:
                    return 1;
                case ModBusParameterValueType.DateTime:
                    return 3;
                default:
                    return 2;
            }
        }
        /// <summary>
        /// Shallow copy: both objects share the valuesHistory array, and the PropertyChanged
        /// subscribers are copied, so handlers attached to the original also hear the clone.
        /// </summary>
        public object Clone()
        {
            return this.MemberwiseClone();
        }

    }
}
