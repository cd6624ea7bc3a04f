/*
 * Lists the four value kinds a custom property can hold.
 */
using System;

namespace Alnonex.Gavia.Integration
{
    public enum PropertyInputType
    {
        String = 0,
        Numeric,
        Boolean,
        DateTime
    }
}
