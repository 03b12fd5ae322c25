/*
 * Names ten header kinds, numbered 0 through 9 in declaration order.
 */
using System;

namespace MSIGeneratorWPF.BAL.Wrappers
{
    public enum HeaderType
    {
        State,
        Key,
        Value,
        Type,
        Name,
        OldValue,
        Directory,
        File,
        Extension,
        Size
    }
}
