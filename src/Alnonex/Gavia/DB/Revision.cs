/*
 * Read-only wrapper over a DBRevision row that exposes most of its fields as get-only properties;
 * only this assembly can create one. UpdateProjectID is the only mutator: it reloads the row
 * through the repository, changes ProjectID, saves at once and then wraps the reloaded entity.
 */
using System;
using System.Linq;
using Alnonex.Gavia.DB.DBEntities;

namespace Alnonex.Gavia.DB
{
    public class Revision
    {
        private DBRevision _dbRevision;

        internal Revision(DBRevision dbRevision)
        {
            _dbRevision = dbRevision;
        }

        public int ID
        { get { return _dbRevision.ID; } }

        public int ProjectID
        { get { return _dbRevision.ProjectID; } }

        public int StartIteration
        { get { return _dbRevision.StartIteration; } }

        public int EndIteration
        { get { return _dbRevision.EndIteration; } }

        public DateTime Created
        { get { return _dbRevision.Created; } }

        public string UserName
        { get { return _dbRevision.UserName; } }

        public string Comment
        { get { return _dbRevision.Comment; } }

        public bool IsWorkInProgress
        { get { return _dbRevision.IsWorkInProgress; } }

        public void UpdateProjectID(int projectID, GaviaDBRepository dbRepo)
        {
            if (projectID <= 0)
                throw new ArgumentException("Invalid projectID specified: " + projectID.ToString());
            if (dbRepo == null)
                throw new ArgumentNullException("dbRepo");

            // Reads with tracking, so the entity already belongs to dbRepo's context when Update
            // attaches it; if the row no longer exists, FirstOrDefault returns null and the next
            // line throws NullReferenceException.
            DBRevision dbRevision = dbRepo
                .Select<DBRevision>()
                .Where(rev => rev.ID == _dbRevision.ID)
                .FirstOrDefault();

            dbRevision.ProjectID = projectID;
            // Update with its default saves immediately, so the change is in the database before
            // _dbRevision is replaced.
            dbRepo.Update<DBRevision>(dbRevision);
            _dbRevision = dbRevision;
        }
    }
}
