/*
 * Keeps boolean conditions that each report their own changes and combines them into two derived
 * flags. At construction, reflection finds every public property of exact type
 * FinderButtonStateProperty, including ones a subclass adds, and subscribes to it. Any change
 * recomputes AreMeasuringConditionsActive as every condition except HardwareSupport being active,
 * and ArePollingConditionsActive as that plus HardwareSupport. Each flag raises its event only
 * when its value changes.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Obrinex.SGS.Benchtop.FinderButtonPolling
{
    public class FinderButtonStateProperty
    {
        #region construction
        public FinderButtonStateProperty(bool init_value)
        {
            is_active = init_value; 
        }
        #endregion

        #region members
        public bool IsActive 
        { 
            get
            {
                return is_active;
            }
            set
            {
                // Setting the same value again raises nothing, so listeners only see real
                // transitions.
                if(is_active == value) return;
                is_active = value;
                StateChanged?.Invoke(this, EventArgs.Empty);
            } 
        }
        bool is_active;

        public event EventHandler StateChanged;

        public static explicit operator bool(FinderButtonStateProperty value) => value.IsActive;
        #endregion
    }

    public abstract class FinderButtonStateTemplate
    {
        #region private properties
        /// <summary>
        /// Filled once by InitAllConditions; reflection order doesn't matter, since only the
        /// all-true case is tested.
        /// </summary>
        List<FinderButtonStateProperty> AllConditionProperties { get; set; } = new List<FinderButtonStateProperty>();
        #endregion

        #region properties
        public FinderButtonStateProperty DeviceExists { get; protected set; } = new FinderButtonStateProperty(false);
        public FinderButtonStateProperty HardwareSupport { get; protected set; } = new FinderButtonStateProperty(false);
        public FinderButtonStateProperty IsNoQuitRequested { get; protected set; } = new FinderButtonStateProperty(true);
        public FinderButtonStateProperty DeviceIsNotAcquiring { get; protected set; } = new FinderButtonStateProperty(true);
        public FinderButtonStateProperty IsMainWindowTopLevel { get; private set; } = new FinderButtonStateProperty(true);

        public bool AreMeasuringConditionsActive 
        { 
            get{ return are_measuring_conditions_active; }
            protected set
            {
                if(are_measuring_conditions_active == value) return;
                are_measuring_conditions_active = value;
                MeasuringConditionStateChanged?.Invoke(this, EventArgs.Empty);
            }
        }
        bool are_measuring_conditions_active;

        public bool ArePollingConditionsActive 
        { 
            get{ return are_polling_conditions_active; }
            protected set
            {
                if(are_polling_conditions_active == value) return;
                are_polling_conditions_active = value;
                AllConditionsStateChanged?.Invoke(this, EventArgs.Empty);
            }
        }
        bool are_polling_conditions_active;
        #endregion

        #region members
        /// <summary>
        /// Property initializers have already run before this body, so reflection finds filled
        /// properties. With the defaults, DeviceExists and HardwareSupport are false, so both flags
        /// start false and raise no event.
        /// </summary>
        public FinderButtonStateTemplate()
        {
            InitAllConditions();
            AreMeasuringConditionsActive = GetMeasuringConditionState();
            ArePollingConditionsActive = AreMeasuringConditionsActive && HardwareSupport.IsActive;
        }

        /// <summary>
        /// Only the two device conditions are cleared; the quit, acquiring and top-level conditions
        /// keep their values.
        /// </summary>
        public virtual void Reset()
        {
            DeviceExists.IsActive = false;
            HardwareSupport.IsActive = false;
        }

        /// <summary>
        /// Internal, so only code in this assembly, such as FinderButton, can react to changes of
        /// the polling flag.
        /// </summary>
        internal event EventHandler AllConditionsStateChanged;
        public event EventHandler MeasuringConditionStateChanged;

        #region private members
        private void InitAllConditions()
        {
            foreach (var prop in GetType().GetProperties())
            {
                // Exact type match: a property typed as a subclass of FinderButtonStateProperty is
                // not collected.
                if (prop.PropertyType == typeof(FinderButtonStateProperty))
                {
                    var conditionProperty = prop.GetValue(this) as FinderButtonStateProperty;
                    conditionProperty.StateChanged += OnStatePropertyChanged; // e.g. DeviceExists.StateChanged
                    AllConditionProperties.Add(conditionProperty); // e.g. FinderButtonState.DeviceExists
                }
            }
        }

        void OnStatePropertyChanged(object sender, EventArgs e)
        {
            AreMeasuringConditionsActive = GetMeasuringConditionState();
            ArePollingConditionsActive = AreMeasuringConditionsActive && HardwareSupport.IsActive;
        }

        bool GetMeasuringConditionState()
        {
            // Example: DeviceExists true, with the three conditions that start true left
            // unchanged, gives true even while HardwareSupport is false. Any single false
            // condition gives false, and an empty list gives true.
            var upToHardwareSupport = AllConditionProperties.Where(x => x != HardwareSupport);
            return !upToHardwareSupport.Any(x => x.IsActive == false);
        }
        #endregion
        #endregion
    }
}
