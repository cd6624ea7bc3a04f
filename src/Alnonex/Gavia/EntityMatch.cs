/*
 * Holds one matched entity, built from its text, an external ID and a confidence. Locations are
 * added one at a time after construction, and the locator subfield name and role match are set
 * later through their properties. Locations hands out the live list, so entries can also be
 * changed through it directly. LocatorSubfieldName and RoleMatch stay null until they are set.
 */
using System;
using System.Collections.Generic;
using Alnonex.Gavia.Matching;
using System.Windows;

namespace Alnonex.Gavia
{
    internal class EntityMatch
    {
        private List<EntityLocation> _entityLocations;
        private String _entityText;
        private String _externalID;
        private String _locatorSubfieldName;
        private Double _confidence;
        private EntityRoleMatch _roleMatch;

        #region constructor
        public EntityMatch(String text, String externalID, Double confidence)
        {
            _entityText = text;
            _externalID = externalID;
            _confidence = confidence;
            // The list is created here, so AddEntityLocation and Locations never see null, and a
            // new match starts with no locations.
            _entityLocations = new List<EntityLocation>();
        }
        #endregion constructor

        #region public methods
        public void AddEntityLocation(EntityLocation loc)
        {
            _entityLocations.Add(loc);
        }
        #endregion public methods

        #region public properties
        public String EntityText
        {
            get { return _entityText; }
        }

        public String ExternalID
        {
            get { return _externalID; }
        }

        /// <summary>
        /// Confidence is given at construction but can be replaced afterwards.
        /// </summary>
        public Double Confidence
        {
            set { _confidence = value; }
            get { return _confidence; }
        }

        public String LocatorSubfieldName
        {
            set { _locatorSubfieldName = value; }
            get { return _locatorSubfieldName; }
        }

        public List<EntityLocation> Locations
        {
            get { return _entityLocations; }
        }

        public EntityRoleMatch RoleMatch
        {
            get { return _roleMatch; }
            set { _roleMatch = value; }
        }
        #endregion public properties
    }
}
