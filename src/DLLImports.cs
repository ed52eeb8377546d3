using System;
using System.Drawing.Drawing2D;
using System.Diagnostics.Contracts;
using Microsoft.Win32.SafeHandles;

namespace VersaPadSysTray
{
    [Flags]
    public enum EMethod : uint
    {
        Buffered                = 0,
        InDirect                = 1,
        OutDirect               = 2,
        Neither                 = 3
    };

    public enum GetAncestor_Flags : int {
            GetParent               = 1,    //  Retrieves the parent window. This does not include the owner, as it does with the GetParent function.
            GetRoot                 = 2,    //  Retrieves the root window by walking the chain of parent windows.
            GetRootOwner            = 3     //  Retrieves the owned root window by walking the chain of parent and owner windows returned by GetParent.
    };

    [Flags]
    public enum EFileAccess : uint
    {
        //
        // Standart Section
        //

        AccessSystemSecurity    = 0x1000000,   // AccessSystemAcl access type
        MaximumAllowed          = 0x2000000,   // MaximumAllowed access type

        Delete                  = 0x10000,
        ReadControl             = 0x20000,
        WriteDAC                = 0x40000,
        WriteOwner              = 0x80000,
        Synchronize             = 0x100000,
        StandardRightsRequired  = 0xF0000,
        StandardRightsRead      = ReadControl,
        StandardRightsWrite     = ReadControl,
        StandardRightsExecute   = ReadControl,
        StandardRightsAll       = 0x1F0000,
        SpecificRightsAll       = 0xFFFF,

        //
        // Generic Section
        //

        GenericRead             = 0x80000000,
        GenericWrite            = 0x40000000,
        GenericExecute          = 0x20000000,
        GenericAll              = 0x10000000
    }

    [Flags]
    public enum EFileShare : uint
    {
        None    = 0x00000000,
        Read    = 0x00000001,
        Write   = 0x00000002,
        Delete  = 0x00000004
    }

    public enum ECreationDisposition : uint
    {
        New             = 1,
        CreateAlways    = 2,
        OpenExisting    = 3,
        OpenAlways      = 4,
        TruncateExisting= 5
    }
}
