/*
 * A stand-in for the XamlMetaDataProvider that the XAML compiler generates (XamlTypeInfo.g.cs),
 * used off Windows only, where that compiler does not run. App.g.cs creates it and forwards its
 * IXamlMetadataProvider calls to it; with no XAML type table here, it knows no types.
 */
using Microsoft.UI.Xaml.Markup;

namespace Slice.Slice_Windows_XamlTypeInfo;

public sealed class XamlMetaDataProvider
{
    public IXamlType GetXamlType(Type type) => null!;

    public IXamlType GetXamlType(string fullName) => null!;

    public XmlnsDefinition[] GetXmlnsDefinitions() => [];
}
