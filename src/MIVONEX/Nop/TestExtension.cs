/*
 * Holds one string so the activity can attach a simple extension to each page.
 */
using MIVONEX.RT.API.Document;
using System;

namespace MIVONEX.Nop
{
    public class TestExtension : MIVONEXExtensionBase
    {
        public String TestValue { get; set; }
    }
}
