/*
 * Holds a document type's Name, State and IsEncrypt values on top of HisEntityBase. Each setter
 * stores the new value and calls SendPropertyChanged with the property name, its CLR type and the
 * value, but only when the value differs, so assigning an equal value sends nothing.
 */
using System;
using Prisavia.Utilities;

namespace Prisavia.Engine.Domain
{
    public class DocumentTypeEntity : HisEntityBase
    {
        private string _name;
        public string Name
        {
            get { return _name; }

            set
            {
                if (_name != value)
                {
                    _name = value;
                    this.SendPropertyChanged("Name", typeof(System.String), value);
                }
            }
        }
        private int _state;
        public int State
        {
            get { return _state; }

            set
            {
                if (_state != value)
                {
                    _state = value;
                    this.SendPropertyChanged("State", typeof(System.Int32), value);
                }
            }
        }
        /// <summary>
        /// IsEncrypt is kept as an int rather than a bool, and no range is enforced on it.
        /// </summary>
        private int _isEncrypt;
        public int IsEncrypt
        {
            get { return _isEncrypt; }

            set
            {
                if (_isEncrypt != value)
                {
                    _isEncrypt = value;
                    this.SendPropertyChanged("IsEncrypt", typeof(System.Int32), value);
                }
            }
        }
    }
}
