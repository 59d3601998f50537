using System;
using System.Collections.Generic;
using System.Reflection;

namespace RalraRex
{
    /// <summary>
    /// The table and column description StackBase builds from a record class: the table is named
    /// after the class and each public field is a column.
    /// </summary>
    public class TypeInfo
    {
        public Type Type;
        public List<FieldInfo> FieldInfos;
        public string Name;
    }
}
