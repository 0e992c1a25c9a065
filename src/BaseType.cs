/*
 * Parses assembly-qualified type name strings, including generic ones with nested bracketed
 * arguments, into a tree of TypeName, AssemblyName and an ordered queue of argument nodes, then
 * resolves that tree back to a runtime Type. TryParse is the entry point: it runs the recursive
 * private constructor and turns any parse exception into a logged null. TryGetType resolves the
 * arguments first, finds the generic definition among the exported types of loaded non-dynamic
 * assemblies, and passes the string rebuilt by ToString to Type.GetType. Non-generic names go
 * through FindType instead, and Equals compares whole trees node by node.
 */
using Torritix.Client.Framework.Common;
using Microsoft;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Text;

namespace Torritix.UnifiedAgent.RemotePlugin.Common
{
    /// <summary>
    /// Provides representation of any type that name is formed from it's TypeName, AssemblyName and set of generics.
    /// </summary>
    internal class BaseType : IEquatable<BaseType>
    {
        /// <summary>
        /// Used only by the object initializers in TryGetType, which set the properties directly
        /// instead of parsing a string.
        /// </summary>
        private BaseType()
        {
        }

        /// <summary>
        /// Splits a name recursively: "Ns.Gen`1[[Ns.Arg, ArgAsm]], GenAsm" yields TypeName
        /// "Ns.Gen", AssemblyName "GenAsm" and one argument node holding "Ns.Arg" and "ArgAsm".
        /// </summary>
        private BaseType(string typeString)
        {
            Requires.NotNullOrEmpty(typeString, nameof(typeString));

            if (IsGeneric(typeString))
            {
                TypeName = typeString.Split('`').First();
                // Only the text after the last comma is kept, so the generic's assembly is
                // whatever trails the closing bracket of the argument list.
                AssemblyName = typeString.Split(',').Last().TrimEnd(',').Trim();

                int generic_types_count;
                // Reads only the single character after the backtick; a non-digit throws here, and
                // TryParse turns that into a logged null.
                Microsoft.Verify.Operation(int.TryParse(typeString.ToCharArray()[(typeString.IndexOf('`') + 1)].ToString(), out generic_types_count), "NumberOfGenericTypes Should be a number, indicates its a malformed generic");

                // Skips the name, the backtick, one digit and the opening bracket: for "Ns.Gen`1["
                // this is 6 + 3 = 9, the index of the first argument's own bracket.
                int typeSize = TypeName.Length + 3;
                // Index of the bracket that closes the argument list, found by the trailing "], "
                // plus the assembly; in the example above it is 25, so the substring becomes
                // "[Ns.Arg, ArgAsm]".
                int lenght = typeString.LastIndexOf("], " + AssemblyName);
                var argumentsString = typeString.Substring(typeSize, lenght - typeSize).Trim().Trim(',');

                var genericBaseTypes = SplitArray(argumentsString);
                foreach (var item in genericBaseTypes)
                {
                    // Strips the argument's own brackets before recursing, so each argument is
                    // parsed like a top-level name.
                    string currentArgument = item.Trim('[').Trim(']');
                    Generics.Enqueue(new BaseType(currentArgument));
                }
            }
            else
            {
                // A non-generic name keeps the text before the first comma as the type and the
                // text after the last comma as the assembly; with no comma, both get the whole
                // string.
                TypeName = typeString.Split(',').First();
                AssemblyName = typeString.Split(',').Last().Trim(',').Trim();
            }
        }

        private bool IsGeneric(string str)
        {
            Requires.NotNullOrEmpty(str, nameof(str));

            // The backtick must come before the first bracket; "List`1" has no bracket, so IndexOf
            // returns -1 for it and the name is treated as non-generic.
            return str.Contains("`") && str.IndexOf("`") < str.IndexOf("[");
        }

        /// <summary>
        /// Cuts the list at each closing bracket that brings the depth back to 0, so nested
        /// brackets stay inside one entry. For "[A, X],[B, Y]" the separating comma lands at the
        /// start of the second entry, where TrimStart removes it, giving "[A, X]" and "[B, Y]".
        /// </summary>
        private Queue<string> SplitArray(string str)
        {
            Queue<string> innerTypes = new Queue<string>();
            int innerLevel = 0;
            StringBuilder builder = new StringBuilder();
            foreach (char current in str)
            {
                if (current.Equals('['))
                {
                    innerLevel++;
                    builder.Append(current);
                }
                else if (innerLevel > 1 && current.Equals(']'))
                {
                    innerLevel--;
                    builder.Append(current);
                }
                else if (current.Equals(']') && innerLevel == 1)
                {
                    builder.Append(current);
                    innerTypes.Enqueue(builder.ToString().TrimStart(','));
                    builder.Clear();
                    innerLevel--;
                }
                else
                {
                    builder.Append(current);
                }
            }
            return innerTypes;
        }

        public static BaseType TryParse(string typeString, ILog log)
        {
            // This check sits outside the try, so a null or empty name throws to the caller
            // instead of returning null.
            Requires.NotNullOrEmpty(typeString, nameof(typeString));
            try
            {
                return new BaseType(typeString);
            }
            catch (Exception ex)
            {
                log.Error(ex, $"$TryParse, received an exception");
            }
            return null;
        }

        /// <summary>
        /// Returns true only when a Type was found; otherwise the out value is null.
        /// </summary>
        public bool TryGetType(out Type typeInformation, ILog log)
        {
            if (Generics.Count > 0)
            {
                // A rebuilt copy whose argument nodes carry resolved full names and simple
                // assembly names, so that ToString produces a string Type.GetType can load.
                BaseType resultType = new BaseType
                {
                    TypeName = TypeName
                };

                foreach (var generic in Generics)
                {
                    Type genericType;
                    if (generic.TryGetType(out genericType, log))
                    {
                        resultType.Generics.Enqueue(new BaseType
                        {
                            TypeName = genericType.FullName,
                            AssemblyName = genericType.Assembly.GetName().Name
                        });
                    }
                }

                //get the first assembly with a matching type in our assembly search
                var result =
                  from a in AppDomain.CurrentDomain.GetAssemblies()
                  where !a.IsDynamic
                  from t in a.GetExportedTypes()
                  where t.FullName.Equals($"{resultType.TypeName}`{Generics.Count}", StringComparison.InvariantCultureIgnoreCase)
                  select t;

                // The generic definition is matched by name and arity, case-insensitively, across
                // loaded non-dynamic assemblies; the first hit supplies the assembly name for the
                // rebuilt string.
                Type match = result.FirstOrDefault();
                if (match != null)
                {
                    resultType.AssemblyName = match.Assembly.GetName().Name;
                    typeInformation = Type.GetType(resultType.ToString());
                }
                else
                {
                    typeInformation = null;
                }
            }
            else
            {
                FindType(this, out typeInformation, log);
            }

            return typeInformation != null;
        }

        private static void FindType(BaseType basetype, out Type typeInformation
            , ILog log)
        {
            // Tries the bare name first, which Type.GetType resolves only from the calling
            // assembly and the core library; if that fails, the loaded assemblies are scanned.
            Type finalType = Type.GetType(basetype.TypeName);
            if (finalType == null)
            {
                // Enumerating exported types can throw for some assemblies; such a failure is
                // logged and leaves the result null.
                try
                {
                    //get the first assembly with a matching type in our assembly search
                    var result =
                      from a in AppDomain.CurrentDomain.GetAssemblies()
                      where !a.IsDynamic
                      from t in a.GetExportedTypes()
                      where t.FullName.Equals(basetype.TypeName, StringComparison.InvariantCultureIgnoreCase)
                      select t;

                    finalType = result.FirstOrDefault();
                }
                catch (Exception e)
                {
                    log?.Error("Exception searching for type in assemblies!", e);
                }
            }

            if (finalType != null)
            {
                log?.Info("=== Found: " + finalType.FullName);
            }
            else
            {
                log?.Warning($"Custom serialization binder failed to find type: \"{basetype.TypeName}\"");
            }

            typeInformation = finalType;
        }

        public string TypeName
        {
            get;
            set;
        }

        public string AssemblyName
        {
            get;
            set;
        }

        /// <summary>
        /// Argument nodes in declaration order; ToString and Equals both depend on this order.
        /// </summary>
        public Queue<BaseType> Generics = new Queue<BaseType>();

        /// <summary>
        /// Produces the form Type.GetType accepts: two arguments give "Ns.Gen`2[[A, X],[B, Y]],
        /// GenAsm", and a plain type gives "Ns.Type, Asm".
        /// </summary>
        public override string ToString()
        {
            if (Generics.Count > 0)
            {
                StringBuilder generics = new StringBuilder();
                generics.Append(TypeName);
                generics.Append($"`{Generics.Count}[");
                for (int i = 0; i < Generics.Count - 1; i++)
                {
                    generics.Append('[');
                    generics.Append(Generics.ToList()[i].ToString());
                    generics.Append(']');
                    generics.Append(',');
                }
                generics.Append('[');
                generics.Append(Generics.Last().ToString());
                generics.Append(']');

                generics.Append("], ");
                generics.Append(AssemblyName);

                return generics.ToString();
            }
            else
            {
                StringBuilder stringBuilder = new StringBuilder();
                stringBuilder.Append(TypeName);
                stringBuilder.Append(", ");
                stringBuilder.Append(AssemblyName);

                return stringBuilder.ToString();
            }
        }

        /// <summary>
        /// Compares the argument queues element by element in order; SequenceEqual calls this
        /// method again through IEquatable, so whole trees are compared.
        /// </summary>
        public bool Equals(BaseType other)
        {
            return !(other is null)
                   && string.Equals(other.TypeName, TypeName)
                   && string.Equals(other.AssemblyName, AssemblyName)
                   && other.Generics.SequenceEqual(Generics);
        }
    }
}
