/*
 * Holds one portal's settings for user profile urls as settable fields, each written through the
 * base class's SetField.
 */
using branoRo.DNN.Modules.UrlMaster.DBClasses;

namespace branoRo.DNN.Modules.UrlMaster.Entities
{
    /// <summary>
    /// What a portal does with user profile urls; one per portal.
    /// </summary>
    public class UserProfileAction : DBClass
    {
        private int _portalId;
        /// <summary>
        /// Starts at -1, while PortalId starts at 0.
        /// </summary>
        private int _destinationTabId = -1;
        private string _parameterName;
        private bool _doRedirect;
        private bool _allowOtherParameters;
        private string _otherParameters;
        private string _profileType;

        /// <summary>
        /// Unlike the other entities, the parent is typed as object, so any parent, or null,
        /// compiles here and goes straight to DBClass.
        /// </summary>
        public UserProfileAction(object parentCollection) : base(parentCollection) { }

        public int PortalId { get { return _portalId; } set { SetField(ref _portalId, value); } }
        public int DestinationTabId { get { return _destinationTabId; } set { SetField(ref _destinationTabId, value); } }
        public string ParameterName { get { return _parameterName; } set { SetField(ref _parameterName, value); } }
        /// <summary>
        /// Both flags default to false until set.
        /// </summary>
        public bool DoRedirect { get { return _doRedirect; } set { SetField(ref _doRedirect, value); } }
        public bool AllowOtherParameters { get { return _allowOtherParameters; } set { SetField(ref _allowOtherParameters, value); } }
        public string OtherParameters { get { return _otherParameters; } set { SetField(ref _otherParameters, value); } }
        public string ProfileType { get { return _profileType; } set { SetField(ref _profileType, value); } }
    }
}
