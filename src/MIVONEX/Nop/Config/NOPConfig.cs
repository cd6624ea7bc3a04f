/*
 * Defines the settings the NOP activity reads at run time. There are two yes/no switches in the
 * Settings group: one turns on the timed walk of the document tree, and one adds a save inside
 * that walk. There is also a fixed, read-only info text.
 */
using System;
using System.ComponentModel.DataAnnotations;
using MIVONEX.Common.DTO.Metadata;
using System.ComponentModel;
using MIVONEX.RT.API.Activity;

namespace MIVONEX.Nop.Config
{
    /// <summary>
    /// Activity Configuration
    /// </summary>
    public class NOPConfig : ActivityConfigBase<NOPConfig>
    {


        #region Performance Test Configurations

        /// <summary>
        /// NOPActivity.Process does nothing at all when this is false. Display.Order 1 places it
        /// first in the group.
        /// </summary>
        [Display(Name = "Run performance test", Description = " Run and measure execution time of standard activity operations.",
        GroupName = "Settings",
        Order = 1)]
        [InputType(InputType.YesNoOption)]
        [VariableInput(true, InputType.YesNoOption)]
        public Boolean PerformanceTest { get; set; }

        /// <summary>
        /// This has effect only together with PerformanceTest. In that case every document and
        /// child document in the tree is saved, and each save is timed in its own node.
        /// </summary>
        [Display(Name = "Save document as part of performance test", Description = " Save document in activity as part of pefromance test.",
        GroupName = "Settings",
        Order = 2)]
        [InputType(InputType.YesNoOption)]
        [VariableInput(true, InputType.YesNoOption)]
        public Boolean SaveDocInPerformanceTest { get; set; }
        #endregion
        #region Info
        [Display(Name = "Info",
        Description = "Provides information about this activity")]
        [ReadOnlyAttribute(true)]
        [InputType(InputType.TextAreaInfo)]
        public String Description
        {
            get { return ("This is a platform provided NOP Activity. It does not provide any functionality, and it's purpose it to use it as a placeholder in process to simulate external activities for testing, or as a exit point for the routes so that activities can be upgraded without loosing a route configuration."); }
        }


        #endregion


    }


}
