/*
 * Builds a tree of solution objects. A SolutionObject whose property is set to an ISolutionObject
 * becomes that value's Parent and adds it to Children. SolutionObjectCollection sets or clears
 * Parent as items enter, leave or are replaced. LedDeviceData, LedParamters and LedOnOff route
 * every setter through the overridden SetProperty, so any value that is an ISolutionObject joins
 * the tree. The static OnCreated scoped value lets whoever is building objects run a callback on
 * each new SolutionObject.
 */
namespace Obsidian.Solution
{
    using System;
    using System.Collections.Generic;
    using System.Collections.ObjectModel;
    using System.ComponentModel;
    using System.Xml.Serialization;
    using Obrivan.Utils;
    using System.Linq;

    public class SolutionObject : NotifiableObject,
                                  ISolutionObject
    {
        #region Data members

        /// <summary>
        /// Static, so one callback is shared by every SolutionObject built while it holds a value.
        /// </summary>
        public static readonly ScopedValue<Action<SolutionObject>> OnCreated = new ScopedValue<Action<SolutionObject>>();
        private ISolutionObject _parent;

        #endregion
        public SolutionObject()
        {
            // Children is created before the callback runs, so the callback always sees a set.
            // Because it is a HashSet, a child added twice is stored once.
            Children = new HashSet<ISolutionObject>();
            // The base constructor runs before a derived constructor body, so for LedDeviceData
            // the callback sees the object before Config and the pulses are assigned.
            OnCreated.Value.IfNotNull(b => b(this));
        }

        #region Private methods
        /// <summary>
        /// Only after the base accepts the change does the new value, if it is an ISolutionObject,
        /// get this object as Parent. Children only gains entries here; a replaced value is not
        /// removed from it.
        /// </summary>
        protected override bool SetProperty<T>(ref T field, 
                                               T value, 
                                               PropertyChangedEventArgs propArgs,
                                               Func<T, bool> validator = null)
        {
            if (base.SetProperty(ref field, value, propArgs, validator))
            {
                field.IfIs<ISolutionObject>(b => { b.Parent = this;
                    Children.Add(b);
                 });
                return true;
            }

            return false;
        }

        #endregion

        #region Interface

        /// <summary>
        /// XmlIgnore keeps the XML serializer from walking from a child back up to its parent.
        /// </summary>
        [XmlIgnore]
        public ISolutionObject Parent
        {
            get { return _parent; }
            set { _parent = value; }
        }

        public HashSet<ISolutionObject> Children { get; private set; }
        
       
        #endregion
    }

    public class LedDeviceData : SolutionObject 
    {
        /// <summary>
        /// Built once from a property expression and reused on every set, so the reported name
        /// follows a rename of the property.
        /// </summary>
        public static PropertyChangedEventArgs LedTypeEventArgs = 
            ReflectionUtils.GetPropertyChangedEventArgs((LedDeviceData _) => _.LedType);
        private Obsidian.Services.LedType _LedType = new Obsidian.Services.LedType();

        public static PropertyChangedEventArgs ConfigEventArgs = 
            ReflectionUtils.GetPropertyChangedEventArgs((LedDeviceData _) => _.Config);
        private LedConfig _Config;

        public static PropertyChangedEventArgs ImpactPulsesEventArgs =
            ReflectionUtils.GetPropertyChangedEventArgs((LedDeviceData _) => _.ImpactPulses);
        private LedPulses _ImpactPulses;

        public static PropertyChangedEventArgs IdlePulsesEventArgs =
            ReflectionUtils.GetPropertyChangedEventArgs((LedDeviceData _) => _.IdlePulses);
        private LedPulses _IdlePulses;

        #region ctor
        /// <summary>
        /// Assigning through the setters sends each new object through SetProperty, so any that is
        /// an ISolutionObject gets this object as Parent. ImpactPulses differs from IdlePulses only
        /// by PulseType.Impact.
        /// </summary>
        public LedDeviceData()
        {
            Config = new LedConfig();
            IdlePulses = new LedPulses();
            ImpactPulses = new LedPulses { PulseType = PulseType.Impact };
            
        }

        

        #endregion

        /// <summary>
        /// Not written to XML.
        /// </summary>
        [XmlIgnore]
        public Obsidian.Services.LedType LedType 
        {
            get
            {
                return _LedType;
            }
            set
            {
                SetProperty(ref _LedType, value, LedTypeEventArgs);
            }
        }

        public LedConfig Config
        {
            get
            {
                return _Config;
            }
            set
            {
                SetProperty(ref _Config, value, ConfigEventArgs);
            }
        }

        public LedPulses ImpactPulses
        {
            get
            {
                return _ImpactPulses;
            }
            set
            {
                SetProperty(ref _ImpactPulses, value, ImpactPulsesEventArgs);
            }
        }
        public LedPulses IdlePulses
        {
            get
            {
                return _IdlePulses;
            }
            set
            {
                SetProperty(ref _IdlePulses, value, IdlePulsesEventArgs);
            }
        }
    }
    /// <summary>
    /// Assigning LED passes through SetProperty, which makes this object the collection's Parent.
    /// Setting Period to its current value raises nothing.
    /// </summary>
    public class LedParamters : SolutionObject
    {
       #region eventargs
        public static PropertyChangedEventArgs PeriodEventArgs =
           ReflectionUtils.GetPropertyChangedEventArgs((LedParamters _) => _.Period);
        public static PropertyChangedEventArgs LEDEventArgs =
           ReflectionUtils.GetPropertyChangedEventArgs((LedParamters _) => _.LED);

        #endregion
        private short _Period;
        public short Period
        {
            get
            {
                return _Period;
            }
            set 
            { 
                SetProperty(ref _Period, value , PeriodEventArgs);
            }
        }
        private LedOnOffCollection _LED;
        public LedOnOffCollection LED
        {
            get
            {
                return _LED;
            }
            set
            {
                SetProperty(ref _LED, value, LEDEventArgs);
            }
        }

    }

    /// <summary>
    /// Keeps each item's Parent in step with its membership. Insert and set-item assign the
    /// collection as Parent, and remove and set-item clear the outgoing item's Parent. The
    /// collection's own Parent is assigned by the SolutionObject that holds it.
    /// </summary>
    public class SolutionObjectCollection<T> : ObservableCollection<T>,
                                               ISolutionObject
        where T : class, ISolutionObject
    {
        private ISolutionObject _parent;

        #region Interface

        [XmlIgnore]
        public ISolutionObject Parent
        {
            get { return _parent; }
            set { _parent = value; }
        }

        #endregion

        #region Overrides

        /// <summary>
        /// Parent is assigned before the base insert raises CollectionChanged, so handlers already
        /// see it. A null item is still inserted.
        /// </summary>
        protected override void InsertItem(Int32 index, T item)
        {
            item.IfNotNull(b =>{ 
                b.Parent = this;
                return (ISolutionObject)this; 
            });
            base.InsertItem(index, item);
        }

        /// <summary>
        /// The item is read by index before the base removal, because afterwards that index holds a
        /// different item or none.
        /// </summary>
        protected override void RemoveItem(Int32 index)
        {
            this[index].IfNotNull(b => {
             b.Parent = null;
             return null as ISolutionObject; 
            });
            base.RemoveItem(index);
        }

        /// <summary>
        /// The outgoing item is detached before the replacement; the new item is attached after it
        /// is stored.
        /// </summary>
        protected override void SetItem(Int32 index, T item)
        {
            this[index].IfNotNull(b => { 
                b.Parent = null; return null as ISolutionObject; 
            });
            base.SetItem(index, item);
            item.IfNotNull(b => { 
                b.Parent = this; 
                return (ISolutionObject)this; 
            });
        }

        #endregion

    }

    public class LedOnOffCollection : SolutionObjectCollection<LedOnOff>
    {

        #region ctr
        public LedOnOffCollection() { 


          }

        /// <summary>
        /// Adds each item, so each gets this collection as its Parent.
        /// </summary>
        public LedOnOffCollection(IEnumerable<LedOnOff> items)
        {
            // Each item goes through Add, and so InsertItem, which gives it this collection as
            // Parent.
            foreach (var item in items)
            {
                Add(item);
            }
        }
        #endregion
        #region Conversion operator

        /// <summary>
        /// Lets an LedOnOff array be assigned where an LedOnOffCollection is expected. Items are
        /// added one by one, so each gets the new collection as Parent, and a null array throws in
        /// the foreach.
        /// </summary>
        public static implicit operator LedOnOffCollection(LedOnOff[] m)
        {
            var collection = new LedOnOffCollection();
            foreach (var item in m)
            {
                collection.Add(item);
            }
            return collection;
        }

        #endregion
        #region Object override
        /// <summary>
        /// Builds the text from each item's ToString, combined by the Aggregate helper with a comma
        /// argument.
        /// </summary>
        public override string ToString()
        {
            return this.Select(b => b.ToString()).Aggregate(",");
        }
        #endregion
    }
    /// <summary>
    /// A node holding On and Off as short values; each setter raises its change only when the value
    /// differs.
    /// </summary>
    public class LedOnOff : SolutionObject
    {
        #region EventArgs

        public static PropertyChangedEventArgs OnEventArgs = 
            ReflectionUtils.GetPropertyChangedEventArgs((LedOnOff _) => _.On);
        public static PropertyChangedEventArgs OffEventArgs = 
            ReflectionUtils.GetPropertyChangedEventArgs((LedOnOff _) => _.Off);

        #endregion
       
        #region field
        private Int16 _On;
        private Int16 _Off;

        #endregion

        #region Interface

        public Int16 On
        {
            get { return _On; }
            set { SetProperty(ref _On, value, OnEventArgs); }
        }

        public Int16 Off
        {
            get { return _Off; }
            set { SetProperty(ref _Off, value, OffEventArgs); }
        }
        #endregion
        #region Object override
        public override string ToString()
        {
            // The pattern puts On at {0} and Off at {1}.
            return "(On={0}, Off={1})".FormatStr(On, Off);
        }

        #endregion

    }
}
