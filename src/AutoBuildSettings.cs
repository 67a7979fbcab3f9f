/*
 * Holds the auto-build options as one shared instance and copies them to and from a registry key
 * by reflecting over every public instance property, so a newly added property is persisted with
 * no extra code. The private constructor applies the defaults. LoadFromRegistry overwrites only
 * the values found in the key, and SaveToRegistry writes every non-null value. LoadFromCopy
 * applies an edited clone back. SettingsChanged is raised after loading or copying, not after
 * saving.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

using Microsoft.Win32;

namespace Garvotia.MelraVia.AutoBuildExtension
{
	/// <summary>
	/// Contains the settings for the auto building process. Allow persistent saving and loading of the settings.
	/// </summary>
	internal class AutoBuildSettings
	{
        #region Singleton

        private static readonly Lazy<AutoBuildSettings> s_instance = new Lazy<AutoBuildSettings>(() => new AutoBuildSettings());

		public static AutoBuildSettings Settings => s_instance.Value;

		public event EventHandler SettingsChanged;

		private AutoBuildSettings()
		{
			// The dictionary is created here because SetDefaults doesn't touch it, so a fresh
			// instance never has a null ProjectsConfigurations.
			ProjectsConfigurations = new Dictionary<string, string>();
			SetDefaults();
		}

        #endregion

        #region Private Members

        /// <summary>
        /// RootFile, ForceMoveLockedFiles and StopOnOutOfOrderBuildDefinition are not set here and
        /// keep null, false and false.
        /// </summary>
        private void SetDefaults()
        {
            IncludeDebugLibraries = false;
            IncludeReleaseLibraries = false;
            StopOnError = true;
            ForceRebuild = false;
            InstallAfterBuild = true;
            SilentBuild = true;
            UpdateAssemblyVersion = false;
            UseVisualStudioOutputLog = true;
            OpenOutputWindowAutomatically = true;
            VerboseLevel = 1;
            OpenSolutionOnBuildFailed = false;
            CollectWarningStats = false;
            ParallelBuild = false;
            SaveFilesBeforeBuild = true;
        }

        private const char valueRegistryCharSeparator = '|';

        private IList<PropertyInfo> GetAllProperties() => typeof(AutoBuildSettings).GetProperties(BindingFlags.Public | BindingFlags.Instance | BindingFlags.GetProperty | BindingFlags.SetProperty);

        #endregion

        #region Public Methods

        /// <summary>
        /// A missing value leaves its property unchanged. Convert.ToBoolean turns a stored DWord of
        /// 0 into false and any other number into true. Non-bool, non-dictionary values are
        /// assigned as read, so their registry type must match the property type or SetValue
        /// throws.
        /// </summary>
        public void LoadFromRegistry(RegistryKey key)
		{
			foreach (PropertyInfo propertyInfo in GetAllProperties())
			{
				object value = key.GetValue(propertyInfo.Name);
                if (value != null)
                {
                    object realValue = value;
                    if (propertyInfo.PropertyType == typeof(bool))
                    {
                        realValue = Convert.ToBoolean(value);
                    }
                    else if(propertyInfo.PropertyType == typeof(Dictionary<string, string>))
                    {
                        realValue = GetDictionaryFromRegistry(value);
                    }

                    propertyInfo.SetValue(this, realValue);
                }
            }

            // Raised even when the key held none of the values.
            OnSettingsChanged();
        }

		/// <summary>
		/// A null property, such as an unset RootFile, is skipped, so a value left in the key by an
		/// earlier save stays there.
		/// </summary>
		public void SaveToRegistry(RegistryKey key)
		{
			foreach (PropertyInfo propertyInfo in GetAllProperties())
			{
                RegistryValueKind registryKind = GetRegistryValueKind(propertyInfo);
                object valueToSave = GetValueToSave(propertyInfo);

                if (valueToSave != null)
                {
                    key.SetValue(propertyInfo.Name, valueToSave, registryKind);
                }
            }
		}

        /// <summary>
        /// Strings are stored as String and dictionaries as MultiString; everything else, including
        /// the bools and the int VerboseLevel, is stored as DWord.
        /// </summary>
        private static RegistryValueKind GetRegistryValueKind(PropertyInfo property)
        {
            RegistryValueKind registryKind = RegistryValueKind.DWord;
            if (property.PropertyType == typeof(string))
            {
                registryKind = RegistryValueKind.String;
            }
            else if (property.PropertyType == typeof(Dictionary<string, string>))
            {
                registryKind = RegistryValueKind.MultiString;
            }

            return registryKind;
        }

        /// <summary>
        /// A dictionary becomes one key, separator, value line per entry, e.g. {A: Debug} gives
        /// ["A|Debug"]; any other value is returned unchanged.
        /// </summary>
        private object GetValueToSave(PropertyInfo property)
        {
            object valueToSave = property.GetValue(this);
            if (valueToSave == null)
                return null;

            if (property.PropertyType != typeof(Dictionary<string, string>))
                return valueToSave;

            var dictValue = valueToSave as Dictionary<string, string>;
            if (dictValue == null)
                return null;

            return (from x in dictValue 
                select string.Format("{0}{2}{1}", x.Key, x.Value, valueRegistryCharSeparator)).ToArray();
        }

        /// <summary>
        /// Anything that isn't a string array yields an empty dictionary. Lines with fewer than two
        /// parts are dropped and only the first two parts are used, so "A|Debug|x" maps A to Debug.
        /// A repeated key keeps its last value.
        /// </summary>
        private object GetDictionaryFromRegistry(object registryValue)
        {
            var values = registryValue as string[];
            if (values == null)
                return new Dictionary<string, string>();

            var dict = new Dictionary<string, string>(values.Length);
            foreach (var data in (from row in values
                                  select row.Split(valueRegistryCharSeparator) into data
                                  where data.Length >= 2
                                  select data))
            {
                dict[data[0]] = data[1];
            }

            return dict;
        }

        #endregion

        #region Properties

        public string RootFile { get; set; }

		public bool IncludeReleaseLibraries { get; set; }

		public bool IncludeDebugLibraries { get; set; }

		public bool StopOnError { get; set; }

		public bool ForceRebuild { get; set; }

		public bool InstallAfterBuild { get; set; }

		public bool SilentBuild { get; set; }

		public bool UpdateAssemblyVersion { get; set; }

		public bool UseVisualStudioOutputLog { get; set; }

		public bool OpenOutputWindowAutomatically { get; set; }

        public bool OpenSolutionOnBuildFailed { get; set; }

		public int VerboseLevel { get; set; }

		public bool CollectWarningStats { get; set; }

		public bool ForceMoveLockedFiles { get; set; }

		public bool SaveFilesBeforeBuild { get; set; }

		public bool ParallelBuild { get; set; }

		public Dictionary<string, string> ProjectsConfigurations { get; set; }

	    public bool StopOnOutOfOrderBuildDefinition { get; set; }
#endregion

	    /// <summary>
	    /// Values are assigned by reference, so the clone and the original share one
	    /// ProjectsConfigurations dictionary.
	    /// </summary>
	    public AutoBuildSettings Clone()
		{
			var clone = new AutoBuildSettings();
			foreach (var item in GetAllProperties())
			{
				item.SetValue(clone, item.GetValue(this));
			}

			return clone;
		}

		/// <summary>
		/// Copying from itself returns at once without raising SettingsChanged.
		/// </summary>
		public void LoadFromCopy(AutoBuildSettings copy)
		{
			if (copy == this)
				return;

			foreach (var item in GetAllProperties())
			{
				item.SetValue(this, item.GetValue(copy));
			}

            OnSettingsChanged();
		}

		protected virtual void OnSettingsChanged()
		{
			SettingsChanged?.Invoke(this, EventArgs.Empty);
		}
	}
}
