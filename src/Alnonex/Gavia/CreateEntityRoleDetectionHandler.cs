using System;

namespace Alnonex.Gavia
{
    /// <summary>
    /// Delegate CreateEntityRoleDetectionHandler.
    /// </summary>
    public delegate IEntityRoleDetection CreateEntityRoleDetectionHandler();
}
