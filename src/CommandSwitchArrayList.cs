using System;
using System.Collections;
using GalveTix.CalbeMex.Properties;

namespace GalveTix.CalbeMex
{
    /// 
    /// A thin {@link System.Collections.ArrayList} that guarantees it consists only of objects 
    /// with the {@link ICommandSwitch} interface.
    /// 
    public class CommandSwitchArrayList : ArrayList
    {
        /// 
        /// Constructs a new instance of this class, invoking the {@link ArrayList#ArrayList()} default constructor.
        /// 
        public CommandSwitchArrayList()
        {
        }

        /// 
        /// Look up a ICommandSwitch in the collection by name.
        /// 
        /// The name of the switch
        /// The matching ICommmandSwitch, or null if none exist
        public ICommandSwitch this[string switchName]
        {
            // Linear scan that returns the first switch whose Name equals switchName by
            // case-sensitive ordinal comparison. It returns null when nothing matches or the list
            // is empty.
            get
            {
                ICommandSwitch result = null;

                foreach (ICommandSwitch commandSwitch in this)
                {
                    if (commandSwitch.Name == switchName)
                    {
                        result = commandSwitch;
                        break;
                    }
                }

                return result;
            }
        }

        #region Overrides

        /// 
        /// Overrides the ArrayList add method to ensure that the commandSwitch object added is of the correct type before allowing it to 
        /// be stored in the array list
        /// 
        public override int Add(object commandSwitch)
        {
            // The `is` test is false for null, so null is rejected along with wrong types. The
            // exception is thrown before base.Add, so the list is unchanged.
            if (!(commandSwitch is ICommandSwitch))
                throw new ArrayTypeMismatchException("Only objects with ICommandSwitch interface may be added to this collection");

            return base.Add(commandSwitch);
        }

        #endregion
    }
}
