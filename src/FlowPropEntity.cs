/*
 * Serializable change-tracking row that stores one flow data element as text, keyed by data ID,
 * process ID and the inherited HosCode. UnstructuredRunner.CreateProps fills one row per non-empty
 * element together with the step name, and UnstructuredRunner.GetData reads the rows back for the
 * same hospital, data and process. Each setter compares with the stored value and calls
 * SendPropertyChanged only on a real change, passing the property name, its type and the new
 * value.
 */
using System;
using Prisavia.Utilities;

namespace Prisavia.Engine.Domain
{
    [Serializable]
    public class FlowPropEntity : ErpEntityBase
    {
        /// <summary>
        /// DataId and ProcId, together with HosCode, are the three values that both the delete and
        /// the select in UnstructuredRunner filter on.
        /// </summary>
        private string _dataId;
        private string _procId;
        private string _stepName;
        private string _eleName;
        private string _eleDataPropertyName;
        /// <summary>
        /// EleDataType holds the Type.ToString() text of the element's DataType and is turned back
        /// into a Type with Type.GetType when read.
        /// </summary>
        private string _eleDataType;
        /// <summary>
        /// EleValue and EleContent split one value by length: CreateProps puts text up to 100
        /// characters in EleValue and longer text in EleContent, and GetData prefers EleValue when
        /// it is non-empty.
        /// </summary>
        private string _eleValue;
        private string _eleContent;


        public string DataId
        {
            get { return _dataId; }
            set
            {
                // String comparison is ordinal and case-sensitive, so assigning "abc" over "ABC"
                // counts as a change and raises the notification.
                if (_dataId != value)
                {
                    _dataId = value;
                    SendPropertyChanged("DataId", typeof(string), value);
                }
            }
        }

        public string ProcId
        {
            get { return _procId; }
            set
            {
                if (_procId != value)
                {
                    _procId = value;
                    SendPropertyChanged("ProcId", typeof(string), value);
                }
            }
        }

        public string StepName
        {
            get { return _stepName; }
            set
            {
                if (_stepName != value)
                {
                    _stepName = value;
                    SendPropertyChanged("StepName", typeof(string), value);
                }
            }
        }

        public string EleName
        {
            get { return _eleName; }
            set
            {
                if (_eleName != value)
                {
                    _eleName = value;
                    SendPropertyChanged("EleName", typeof(string), value);
                }
            }
        }

        public string EleDataPropertyName
        {
            get { return _eleDataPropertyName; }
            set
            {
                if (_eleDataPropertyName != value)
                {
                    _eleDataPropertyName = value;
                    SendPropertyChanged("EleDataPropertyName", typeof(string), value);
                }
            }
        }

        public string EleDataType
        {
            get { return _eleDataType; }
            set
            {
                if (_eleDataType != value)
                {
                    _eleDataType = value;
                    SendPropertyChanged("EleDataType", typeof(string), value);
                }
            }
        }

        public string EleValue
        {
            get { return _eleValue; }
            set
            {
                if (_eleValue != value)
                {
                    _eleValue = value;
                    SendPropertyChanged("EleValue", typeof(string), value);
                }
            }
        }

        public string EleContent
        {
            get { return _eleContent; }
            set
            {
                if (_eleContent != value)
                {
                    _eleContent = value;
                    SendPropertyChanged("EleContent", typeof(string), value);
                }
            }
        }

    }
}
