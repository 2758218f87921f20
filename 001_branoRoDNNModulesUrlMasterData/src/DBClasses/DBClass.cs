using System;
using System.Collections.Generic;

namespace branoRo.DNN.Modules.UrlMaster.DBClasses
{
    /// <summary>
    /// Base of the stored records. A record is new until it is saved and dirty once one of its
    /// properties changes; the Fill methods clear both flags after loading it.
    /// </summary>
    public abstract class DBClass
    {
        private bool _isDirty;
        private bool _isNew = true;
        private bool _markedDelete;
        private object _parentCollection;

        protected DBClass(object parentCollection)
        {
            _parentCollection = parentCollection;
        }

        public object ParentCollection
        {
            get { return _parentCollection; }
        }

        public bool IsDirty
        {
            get { return _isDirty; }
            set { _isDirty = value; }
        }

        public bool IsNew
        {
            get { return _isNew; }
            set { _isNew = value; }
        }

        /// <summary>
        /// Marking a record for deletion makes it dirty, so the next save sends the delete.
        /// </summary>
        public bool MarkedDelete
        {
            get { return _markedDelete; }
            set { SetField(ref _markedDelete, value); }
        }

        protected void SetField<T>(ref T field, T value)
        {
            if (!EqualityComparer<T>.Default.Equals(field, value))
            {
                field = value;
                _isDirty = true;
            }
        }
    }

    public class PropertyNotFoundException : Exception
    {
        public PropertyNotFoundException(string typeName, string propertyName)
            : base("Property '" + propertyName + "' not found on type " + typeName)
        {
        }
    }
}
