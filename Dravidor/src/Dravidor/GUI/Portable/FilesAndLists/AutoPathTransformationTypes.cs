/*
 * Bit flags that select which automatic path transformations apply. Members combine with bitwise
 * OR.
 */
using System;
using Dravidor.Core.Tools;

namespace Dravidor.GUI.Portable.FilesAndLists
{
    [Flags]
    public enum AutoPathTransformationTypes
    {
        None = 0,
        SubstituteVariables = 1,
        SubstituteSysroot = 2,
        /// <summary>
        /// 1 | 2, so both substitutions are applied.
        /// </summary>
        SubstituteSysrootAndVariables = 3,
        MapEmptyPath = 4,
        Default = SubstituteVariables,
    }
    
}
