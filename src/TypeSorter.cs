/*
 * Compares two types by FullName with ordinal string rules and puts a null type before any
 * non-null one; the signature matches a Comparison<Type> delegate for sorting.
 */
using System;

namespace Torritix.UnifiedAgent.RemotePlugin.Common
{
    class TypeSorter
    {
        public static int CompareTypesByFullName(Type leftHandType, Type rightHandType)
        {
            if(leftHandType == null)
            {
                if(rightHandType == null)
                {
                    return 0;
                }
                else
                {
                    return -1;
                }
            }
            else
            {
                if(rightHandType == null)
                {
                    return 1;
                }
                else
                {
                    // Ordinal comparison, so uppercase letters sort before lowercase ones.
                    return string.CompareOrdinal(leftHandType.FullName, rightHandType.FullName);
                }
            }
        }
    }
}
