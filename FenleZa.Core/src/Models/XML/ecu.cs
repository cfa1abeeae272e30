/*
 * Defines the XML model: an ecu holds identification strings, columns and typed locations with
 * addresses, and a truck holds several multiEcu entries. ByteLocation, WordLocation and
 * DWordLocation fix the generic Location<T> to nullable byte, ushort and uint. The copy
 * constructors rebuild each location as a new object of the same class, but column lists and each
 * location's dataType and constraint stay shared with the source. Equality checks the
 * identification strings first and then the locations pairwise in order.
 */
using System;
using System.Collections.ObjectModel;
using System.Xml.Serialization;

namespace FenleZa.Core.Models.XML
{
    /// <summary>
    /// XmlRoot makes the serializer write and expect an ecu root element.
    /// </summary>
    [Serializable]
    [XmlRoot("ecu")]
    public class ecu : IEquatable<ecu>
    {
        [XmlElement]
        public string hwid { get; set; }
        [XmlElement(IsNullable = true)]
        public string swid { get; set; }
        [XmlElement(IsNullable = true)]
        public string password { get; set; }
        /// <summary>
        /// XmlElement on a collection writes each item as a repeated sibling element with no
        /// wrapper, the shape ReadECUText reads back with Elements("column"); location works the
        /// same way.
        /// </summary>
        [XmlElement]
        public ObservableCollection<column> column { get; set; }
        [XmlElement("location")]
        public ObservableCollection<LocationBase> location { get; set; }
        /// <summary>
        /// The path the ecu was last read from or written to; never written to XML.
        /// </summary>
        [XmlIgnore]
        public string fileName { get; set; }
        /// <summary>
        /// Deep-copies the locations but shares the column collection with ECU, so edits to columns
        /// show in both; ECU.location must not be null.
        /// </summary>
        public ecu(ecu ECU)
        {
            this.hwid = ECU.hwid;
            this.swid = ECU.swid;
            this.password = ECU.password;
            this.column = ECU.column;
            this.location = new ObservableCollection<LocationBase>();
            foreach (LocationBase location in ECU.location)
            {

                // The is checks copy each location through its own class, so the cast in that copy
                // constructor unboxes the matching type; a location of any other class is not
                // copied.
                if (location is ByteLocation)
                {
                    this.location.Add(new ByteLocation(location));
                }
                if (location is WordLocation)
                {
                    this.location.Add(new WordLocation(location));
                }
                if (location is DWordLocation)
                {
                    this.location.Add(new DWordLocation(location));
                }
            }
        }
        /// <summary>
        /// Creates empty collections, which ReadECUText then adds to.
        /// </summary>
        public ecu()
        {
            this.column = new ObservableCollection<column>();
            this.location = new ObservableCollection<LocationBase>();
        }

        /// <summary>
        /// other must not be null. Locations compare pairwise by index, so the same locations in a
        /// different order compare unequal, and column contents are not compared.
        /// </summary>
        public bool Equals(ecu other)
        {
            if (hwid != other.hwid)
                return false;
            if (swid != other.swid)
                return false;
            if (password != other.password)
                return false;
            if (location != null && other.location == null)
                return false;
            if (location.Count != other.location.Count)
                return false;
            for (int i = 0; i < location.Count; i++)
            {
                if (!location[i].Equals(other.location[i]))
                    return false;
            }
            return true;
        }
    }

    public class ByteLocation : Location<byte?>
    {
        /// <summary>
        /// The source's value must be a byte or null; a boxed ushort or uint throws
        /// InvalidCastException. dataType and constraint are shared, not cloned.
        /// </summary>
        public ByteLocation(LocationBase Location)
        {
            this.label = Location.label;
            this.dataType = Location.dataType;
            this.startAddress = Location.startAddress;
            this.endAddress = Location.endAddress;
            this.value = (byte?)Location.GetValue();
            this.access = Location.access;
            this.constraint = Location.constraint;
            this.comment = Location.comment;
        }

        /// <summary>
        /// base() runs first and sets type Byte and the defaults. This body repeats them and sets
        /// value null, as WordLocation and DWordLocation do with their own type names.
        /// </summary>
        public ByteLocation() : base()
        {
            this.dataType = new dataType() { type = "Byte" };
            this.constraint = new constraint() { type = "Null" };
            this.access = "ReadWrite";
            this.comment = "";
            this.value = null;
        }
        /// <summary>
        /// Strings, addresses and values compare by value, but dataType and constraint compare by
        /// reference, since neither class overloads ==; a copy made by the copy constructor shares
        /// those objects and so can match. other's value must be a byte or null for the cast.
        /// </summary>
        public override bool Equals(LocationBase other)
        {
            if (this.label != other.label)
                return false;
            if (this.dataType != other.dataType)
                return false;
            if (this.startAddress != other.startAddress)
                return false;
            if (this.endAddress != other.endAddress)
                return false;
            if (this.value != (byte?)other.GetValue())
                return false;
            if (this.access != other.access)
                return false;
            if (this.constraint != other.constraint)
                return false;
            if (this.comment != other.comment)
                return false;

            return true;
        }
    }

    /// <summary>
    /// Holds a 32-bit unsigned value as uint?, following the same copy and compare rules as
    /// ByteLocation with uint? casts.
    /// </summary>
    public class DWordLocation : Location<UInt32?>
    {
        public DWordLocation(LocationBase Location)
        {
            this.label = Location.label;
            this.dataType = Location.dataType;
            this.startAddress = Location.startAddress;
            this.endAddress = Location.endAddress;
            this.value = (UInt32?)Location.GetValue();
            this.access = Location.access;
            this.constraint = Location.constraint;
            this.comment = Location.comment;
        }
        public DWordLocation() : base()
        {
            this.dataType = new dataType() { type = "DWord" };
            this.constraint = new constraint() { type = "Null" };
            this.access = "ReadWrite";
            this.comment = "";
            this.value = null;
        }

        public override bool Equals(LocationBase other)
        {
            if (this.label != other.label)
                return false;
            if (this.dataType != other.dataType)
                return false;
            if (this.startAddress != other.startAddress)
                return false;
            if (this.endAddress != other.endAddress)
                return false;
            if (this.value != (UInt32?)other.GetValue())
                return false;
            if (this.access != other.access)
                return false;
            if (this.constraint != other.constraint)
                return false;
            if (this.comment != other.comment)
                return false;

            return true;
        }
    }

    /// <summary>
    /// Adds a typed value with change notification to LocationBase and implements GetValue and
    /// SetValue by boxing and unboxing T.
    /// </summary>
    public abstract class Location<T> : LocationBase, System.ComponentModel.INotifyPropertyChanged
    {
        public event System.ComponentModel.PropertyChangedEventHandler PropertyChanged;

        private T _value;
        /// <summary>
        /// valueSpecified below lets the serializer omit this element when the value is null.
        /// </summary>
        [XmlElement]

        public virtual T value
        {
            get
            {
                return _value;
            }
            set
            {
                // With a nullable T, calling Equals on a null value is valid, so null values pass;
                // the field changes only when the new value differs.
                if (!value.Equals(_value))
                {
                    _value = value;
                }
                // PropertyChanged is raised on every set, even when the value is unchanged, with
                // the name value.
                NotifyPropertyChanged();
            }
        }
        [XmlIgnore]
        public bool valueSpecified => value != null;

        public Location(Location<T> Location)
        {
            this.label = Location.label;
            this.dataType = Location.dataType;
            this.startAddress = Location.startAddress;
            this.endAddress = Location.endAddress;
            this.value = Location.value;
            this.access = Location.access;
            this.constraint = Location.constraint;
            this.comment = Location.comment;
        }
        /// <summary>
        /// Defaults to type Byte, a Null constraint, ReadWrite access, an empty comment and
        /// default(T), which is null for the nullable types used here.
        /// </summary>
        public Location() : base()
        {
            this.dataType = new dataType() { type = "Byte" };
            this.constraint = new constraint() { type = "Null" };
            this.access = "ReadWrite";
            this.comment = "";
            this.value = default(T);
        }        

        public override object GetValue()
        {
            return value;
        }

        /// <summary>
        /// The argument must be a boxed T or its underlying type, e.g. a boxed byte for byte?; null
        /// gives a null value, and anything else throws InvalidCastException.
        /// </summary>
        public override void SetValue(object value)
        {
            this.value = (T)value;
        }

        private void NotifyPropertyChanged([System.Runtime.CompilerServices.CallerMemberName] string propertyName = "")
        {
            if (PropertyChanged != null)
            {
                PropertyChanged(this, new System.ComponentModel.PropertyChangedEventArgs(propertyName));
            }

            
        }
    }

    /// <summary>
    /// XmlInclude lets the serializer handle the three concrete classes through LocationBase-typed
    /// collections, marking each one with an xsi:type attribute.
    /// </summary>
    [XmlInclude(typeof(ByteLocation))]
    [XmlInclude(typeof(WordLocation))]
    [XmlInclude(typeof(DWordLocation))]
    public abstract class LocationBase : IEquatable<LocationBase>
    {
        [XmlIgnore]
        public int index { get; set; }
        [XmlElement]
        public string label { get; set; }
        [XmlElement]
        public dataType dataType { get; set; }
        [XmlElement]
        public UInt32 startAddress { get; set; }
        [XmlElement]
        public UInt32 endAddress { get; set; }

        [XmlElement]
        public string labelCell { get; set; }
        [XmlElement]
        public string dataCell { get; set; }

        [XmlElement]
        public string access { get; set; }
        [XmlElement]
        public constraint constraint { get; set; }
        [XmlElement]
        public string comment { get; set; }
        public abstract object GetValue();
        public abstract void SetValue(object value);
        /// <summary>
        /// Each concrete class implements this and casts other's value to its own nullable type.
        /// </summary>
        public abstract bool Equals(LocationBase other);
    }

    /// <summary>
    /// Holds a 16-bit unsigned value as ushort?, following ByteLocation's copy and compare rules
    /// with ushort? casts.
    /// </summary>
    public class WordLocation : Location<UInt16?>
    {
        public WordLocation(LocationBase Location)
        {
            this.label = Location.label;
            this.dataType = Location.dataType;
            this.startAddress = Location.startAddress;
            this.endAddress = Location.endAddress;
            this.value = (UInt16?)Location.GetValue();
            this.access = Location.access;
            this.constraint = Location.constraint;
            this.comment = Location.comment;
        }

        public WordLocation() : base()
        {
            this.dataType = new dataType() { type = "Word" };
            this.constraint = new constraint() { type = "Null" };
            this.access = "ReadWrite";
            this.comment = "";
            this.value = null;
        }
        public override bool Equals(LocationBase other)
        {
            if (this.label != other.label)
                return false;
            if (this.dataType != other.dataType)
                return false;
            if (this.startAddress != other.startAddress)
                return false;
            if (this.endAddress != other.endAddress)
                return false;
            if (this.value != (UInt16?)other.GetValue())
                return false;
            if (this.access != other.access)
                return false;
            if (this.constraint != other.constraint)
                return false;
            if (this.comment != other.comment)
                return false;

            return true;
        }
    }

    /// <summary>
    /// Adds a CAN address to an ecu, for files that list several ECUs inside a truck.
    /// </summary>
    public class multiEcu : ecu
    {
        [XmlElement]
        public string CAN_address { get; set; }
        /// <summary>
        /// TabText joins the address and hwid with no separator, so A1 and H2 give A1H2.
        /// </summary>
        [XmlIgnore]
        public string TabText => CAN_address + hwid;

        /// <summary>
        /// The implicit base() first creates empty collections, and this body then replaces them.
        /// CAN_address is not taken from ECU and starts null.
        /// </summary>
        public multiEcu(ecu ECU)
        {
            this.hwid = ECU.hwid;
            this.swid = ECU.swid;
            this.password = ECU.password;
            this.column = ECU.column;
            this.location = new ObservableCollection<LocationBase>();
            foreach (LocationBase location in ECU.location)
            {

                if (location is ByteLocation)
                {
                    this.location.Add(new ByteLocation(location));
                }
                if (location is WordLocation)
                {
                    this.location.Add(new WordLocation(location));
                }
                if (location is DWordLocation)
                {
                    this.location.Add(new DWordLocation(location));
                }
            }
        }

        public multiEcu() : base()
        {
        }
    }

    [Serializable]
    [XmlRoot("truck")]
    public class truck
    {
        /// <summary>
        /// Each multiEcu is written as a repeated ecu element directly under truck, with
        /// CAN_address as an extra child.
        /// </summary>
        [XmlElement("ecu")]
        public ObservableCollection<multiEcu> ECUs;
    }
}
