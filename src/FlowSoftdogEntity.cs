/*
 * Serializable entity based on HisEntityBase that holds a serial number, password, user name,
 * registration time, state, operator, manufacturer and product model. Each property keeps a
 * private field, and its setter raises SendPropertyChanged with the property name, type and new
 * value only when the value actually differs. No other code in this document reads or writes it.
 */
using System;
using Prisavia.Utilities;

namespace Prisavia.Engine.Domain
{
    [Serializable]
    public class FlowSoftdogEntity : HisEntityBase
    {
        #region -- Property --
        private string _serialNumber;
        private string _password;
        private string _userName;
        /// <summary>
        /// RegisterTime starts at DateTime.MinValue and State at 0, so assigning those values to a
        /// new instance raises no notification.
        /// </summary>
        private DateTime _registerTime;
        private int _state;
        private string _operator;
        private string _manufacturers;
        private string _productModel;

        public string SerialNumber
        {
            get { return _serialNumber; }
            set
            {
                // String setters use value equality: assigning null over null, or the same text
                // again, does nothing, while going from null to an empty string counts as a
                // change.
                if (_serialNumber != value)
                {
                    _serialNumber = value;
                    SendPropertyChanged("SerialNumber", typeof(string), value);
                }
            }
        }

        public string Password
        {
            get { return _password; }
            set
            {
                if (_password != value)
                {
                    _password = value;
                    SendPropertyChanged("Password", typeof(string), value);
                }
            }
        }

        public string UserName
        {
            get { return _userName; }
            set
            {
                if (_userName != value)
                {
                    _userName = value;
                    SendPropertyChanged("UserName", typeof(string), value);
                }
            }
        }

        public DateTime RegisterTime
        {
            get { return _registerTime; }
            set
            {
                // DateTime comparison looks only at ticks and ignores Kind, so a value that
                // differs only in Kind is treated as unchanged and is not stored.
                if (_registerTime != value)
                {
                    _registerTime = value;
                    SendPropertyChanged("RegisterTime", typeof(DateTime), value);
                }
            }
        }

        public int State
        {
            get { return _state; }
            set
            {
                // Any different integer, including a negative one, is stored as is; the setter
                // does no range check.
                if (_state != value)
                {
                    _state = value;
                    SendPropertyChanged("State", typeof(int), value);
                }
            }
        }

        public string Operator
        {
            get { return _operator; }
            set
            {
                if (_operator != value)
                {
                    _operator = value;
                    SendPropertyChanged("Operator", typeof(string), value);
                }
            }
        }

        public string Manufacturers
        {
            get { return _manufacturers; }
            set
            {
                if (_manufacturers != value)
                {
                    _manufacturers = value;
                    SendPropertyChanged("Manufacturers", typeof(string), value);
                }
            }
        }

        public string ProductModel
        {
            get { return _productModel; }
            set
            {
                if (_productModel != value)
                {
                    _productModel = value;
                    SendPropertyChanged("ProductModel", typeof(string), value);
                }
            }
        }

        #endregion
    }

}
