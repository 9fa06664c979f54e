/*
 * Describes an object class by its name, parent class names, declaration entries and two flags,
 * all set once by the constructor, which rejects a blank name or a null declarations array.
 */
using System;

namespace Pelrenia.Basic
{
    public class ClassInfo
    {
        public string ObjectClass { get; }

        public string[] Parents { get; }

        public DeclarationInfo[] Declaration { get; }

        public bool IsProperty { get; }

        public bool CanMultipleDeclaration { get; }

        public ClassInfo(string objectClass, string[] parents, bool isProperty, bool canMultipleDeclaration, DeclarationInfo[] declaration)
        {
            if (string.IsNullOrWhiteSpace(objectClass))
            {
                throw new ArgumentException("Object class cannot be null or whitespace.", nameof(objectClass));
            }

            if (declaration is null)
            {
                throw new ArgumentNullException(nameof(declaration), "Declaration cannot be null.");
            }

            ObjectClass = objectClass;
            // A null parents array is stored as an empty array, so code reading Parents needs no
            // null check.
            Parents = parents ?? Array.Empty<string>();
            Declaration = declaration;
            IsProperty = isProperty;
            CanMultipleDeclaration = canMultipleDeclaration;
        }
    }
}
