/*
 * Fixed COM identifiers. AppxFactory and IAppxFactory are the class and interface IDs that
 * AppxPackageWriter passes to CoCreateInstance to create its factory.
 */
using System;

namespace AppXBuilder.UwpClient
{
    internal class Guids
    {
        internal static readonly Guid ApplicationActivationManager = new Guid("45BA127D-10A8-46EA-8AB7-56EA9078943C");

        internal static readonly Guid AppxFactory = new Guid("5842a140-ff9f-4166-8f5c-62f5b7b0c781");

        internal static readonly Guid IApplicationActivationManager = new Guid("2e941141-7f97-4756-ba1d-9decde894a3d");

        internal static readonly Guid IAppxFactory = new Guid("beb94909-e451-438b-b5a7-d79e767b75d8");
    }
}
