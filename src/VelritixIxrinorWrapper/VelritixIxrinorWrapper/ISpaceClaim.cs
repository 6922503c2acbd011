/*
 * Defines an IDispatch-only COM interface through which late-bound clients ask for a file to be
 * opened.
 */
using System;
using System.Runtime.InteropServices;

namespace Velritix.Ixrinor
{
    
    [Guid("396F7D01-B12B-4239-BC93-92AC2A97B632")]
    [InterfaceType(ComInterfaceType.InterfaceIsIDispatch)]
    public interface ISpaceClaim
    {
        /// <summary>
        /// SCWrapper's implementation returns zero on every path that completes without throwing.
        /// </summary>
        int OpenDocument(string file);
    }
}
