using System;

namespace JalreZa.Business.FieldManager
{
    /// <summary>
    /// Holds the value of one managed property and whether it was changed. A child object held as
    /// the value adds its own dirty, valid and busy state.
    /// </summary>
    [Serializable]
    public class FieldData<T> : IFieldData<T>
    {
        private T _data;
        private bool _isDirty;

        public FieldData(string name, bool affectsIsDirty, bool affectsIsValid, bool affectsIsBusy)
        {
            Name = name;
            AffectsIsDirty = affectsIsDirty;
            AffectsIsValid = affectsIsValid;
            AffectsIsBusy = affectsIsBusy;
        }

        public string Name { get; private set; }

        public bool AffectsIsDirty { get; private set; }

        public bool AffectsIsValid { get; private set; }

        public bool AffectsIsBusy { get; private set; }

        /// <summary>
        /// Setting the value marks the field dirty, whatever the value.
        /// </summary>
        public T Value
        {
            get { return _data; }
            set
            {
                _data = value;
                _isDirty = true;
            }
        }

        object IFieldData.Value
        {
            get { return Value; }
            set { Value = (T)value; }
        }

        public bool IsSelfDirty => _isDirty;

        public bool IsDirty => _isDirty || (_data is ITrackStatus child && child.IsDirty);

        public bool IsSelfValid => IsValid;

        public bool IsValid => !(_data is ITrackStatus child) || child.IsValid;

        public bool IsDeleted => _data is ITrackStatus child && child.IsDeleted;

        public bool IsNew => _data is ITrackStatus child && child.IsNew;

        public bool IsBusy => _data is INotifyBusy child && child.IsBusy;

        public bool IsSelfBusy => IsBusy;

        public void MarkClean()
        {
            _isDirty = false;
        }
    }
}
