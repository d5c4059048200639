#pragma warning disable 1591

namespace WinRT.SliceVtableClasses
{
    [global::System.Diagnostics.CodeAnalysis.SuppressMessageAttribute("Trimming", "IL2091:UnrecognizedReflectionPattern", Justification = "Warning in trimming is not applicable because the referenced XAML types are preserved via WinRT component activation infrastructure too.")]
    internal sealed unsafe partial class Slice_Panels_SettingsPanelWinRTTypeDetails : global::WinRT.IWinRTExposedTypeDetails
    {
        public global::System.Runtime.InteropServices.ComWrappers.ComInterfaceEntry[] GetExposedInterfaces()
        {
            return new global::System.Runtime.InteropServices.ComWrappers.ComInterfaceEntry[]
            {
                new global::System.Runtime.InteropServices.ComWrappers.ComInterfaceEntry
                {
                    IID = global::ABI.Microsoft.UI.Xaml.IUIElementOverridesMethods.IID,
                    Vtable = global::ABI.Microsoft.UI.Xaml.IUIElementOverridesMethods.AbiToProjectionVftablePtr
                },
                new global::System.Runtime.InteropServices.ComWrappers.ComInterfaceEntry
                {
                    IID = global::ABI.Microsoft.UI.Composition.IAnimationObjectMethods.IID,
                    Vtable = global::ABI.Microsoft.UI.Composition.IAnimationObjectMethods.AbiToProjectionVftablePtr
                },
                new global::System.Runtime.InteropServices.ComWrappers.ComInterfaceEntry
                {
                    IID = global::ABI.Microsoft.UI.Composition.IVisualElementMethods.IID,
                    Vtable = global::ABI.Microsoft.UI.Composition.IVisualElementMethods.AbiToProjectionVftablePtr
                },
                new global::System.Runtime.InteropServices.ComWrappers.ComInterfaceEntry
                {
                    IID = global::ABI.Microsoft.UI.Composition.IVisualElement2Methods.IID,
                    Vtable = global::ABI.Microsoft.UI.Composition.IVisualElement2Methods.AbiToProjectionVftablePtr
                },
                new global::System.Runtime.InteropServices.ComWrappers.ComInterfaceEntry
                {
                    IID = global::ABI.Microsoft.UI.Xaml.IFrameworkElementOverridesMethods.IID,
                    Vtable = global::ABI.Microsoft.UI.Xaml.IFrameworkElementOverridesMethods.AbiToProjectionVftablePtr
                },
                new global::System.Runtime.InteropServices.ComWrappers.ComInterfaceEntry
                {
                    IID = global::ABI.Microsoft.UI.Xaml.Controls.IControlOverridesMethods.IID,
                    Vtable = global::ABI.Microsoft.UI.Xaml.Controls.IControlOverridesMethods.AbiToProjectionVftablePtr
                },
            };
        }

        public Slice_Panels_SettingsPanelWinRTTypeDetails()
        {
        }
    }
    [global::System.Diagnostics.CodeAnalysis.SuppressMessageAttribute("Trimming", "IL2091:UnrecognizedReflectionPattern", Justification = "Warning in trimming is not applicable because the referenced XAML types are preserved via WinRT component activation infrastructure too.")]
    internal sealed unsafe partial class Slice_AppWinRTTypeDetails : global::WinRT.IWinRTExposedTypeDetails
    {
        public global::System.Runtime.InteropServices.ComWrappers.ComInterfaceEntry[] GetExposedInterfaces()
        {
            return new global::System.Runtime.InteropServices.ComWrappers.ComInterfaceEntry[]
            {
                new global::System.Runtime.InteropServices.ComWrappers.ComInterfaceEntry
                {
                    IID = global::ABI.Microsoft.UI.Xaml.IApplicationOverridesMethods.IID,
                    Vtable = global::ABI.Microsoft.UI.Xaml.IApplicationOverridesMethods.AbiToProjectionVftablePtr
                },
                new global::System.Runtime.InteropServices.ComWrappers.ComInterfaceEntry
                {
                    IID = global::ABI.Microsoft.UI.Xaml.Markup.IXamlMetadataProviderMethods.IID,
                    Vtable = global::ABI.Microsoft.UI.Xaml.Markup.IXamlMetadataProviderMethods.AbiToProjectionVftablePtr
                },
            };
        }

        public Slice_AppWinRTTypeDetails()
        {
        }
    }
    [global::System.Diagnostics.CodeAnalysis.SuppressMessageAttribute("Trimming", "IL2091:UnrecognizedReflectionPattern", Justification = "Warning in trimming is not applicable because the referenced XAML types are preserved via WinRT component activation infrastructure too.")]
    internal sealed unsafe partial class Slice_Slice_Windows_XamlTypeInfo_XamlMemberWinRTTypeDetails : global::WinRT.IWinRTExposedTypeDetails
    {
        public global::System.Runtime.InteropServices.ComWrappers.ComInterfaceEntry[] GetExposedInterfaces()
        {
            return new global::System.Runtime.InteropServices.ComWrappers.ComInterfaceEntry[]
            {
                new global::System.Runtime.InteropServices.ComWrappers.ComInterfaceEntry
                {
                    IID = global::ABI.Microsoft.UI.Xaml.Markup.IXamlMemberMethods.IID,
                    Vtable = global::ABI.Microsoft.UI.Xaml.Markup.IXamlMemberMethods.AbiToProjectionVftablePtr
                },
            };
        }

        public Slice_Slice_Windows_XamlTypeInfo_XamlMemberWinRTTypeDetails()
        {
        }
    }
    [global::System.Diagnostics.CodeAnalysis.SuppressMessageAttribute("Trimming", "IL2091:UnrecognizedReflectionPattern", Justification = "Warning in trimming is not applicable because the referenced XAML types are preserved via WinRT component activation infrastructure too.")]
    internal sealed unsafe partial class Slice_Slice_Windows_XamlTypeInfo_XamlSystemBaseTypeWinRTTypeDetails : global::WinRT.IWinRTExposedTypeDetails
    {
        public global::System.Runtime.InteropServices.ComWrappers.ComInterfaceEntry[] GetExposedInterfaces()
        {
            return new global::System.Runtime.InteropServices.ComWrappers.ComInterfaceEntry[]
            {
                new global::System.Runtime.InteropServices.ComWrappers.ComInterfaceEntry
                {
                    IID = global::ABI.Microsoft.UI.Xaml.Markup.IXamlTypeMethods.IID,
                    Vtable = global::ABI.Microsoft.UI.Xaml.Markup.IXamlTypeMethods.AbiToProjectionVftablePtr
                },
            };
        }

        public Slice_Slice_Windows_XamlTypeInfo_XamlSystemBaseTypeWinRTTypeDetails()
        {
        }
    }
    [global::System.Diagnostics.CodeAnalysis.SuppressMessageAttribute("Trimming", "IL2091:UnrecognizedReflectionPattern", Justification = "Warning in trimming is not applicable because the referenced XAML types are preserved via WinRT component activation infrastructure too.")]
    internal sealed unsafe partial class Slice_Slice_Windows_XamlTypeInfo_XamlMetaDataProviderWinRTTypeDetails : global::WinRT.IWinRTExposedTypeDetails
    {
        public global::System.Runtime.InteropServices.ComWrappers.ComInterfaceEntry[] GetExposedInterfaces()
        {
            return new global::System.Runtime.InteropServices.ComWrappers.ComInterfaceEntry[]
            {
                new global::System.Runtime.InteropServices.ComWrappers.ComInterfaceEntry
                {
                    IID = global::ABI.Microsoft.UI.Xaml.Markup.IXamlMetadataProviderMethods.IID,
                    Vtable = global::ABI.Microsoft.UI.Xaml.Markup.IXamlMetadataProviderMethods.AbiToProjectionVftablePtr
                },
            };
        }

        public Slice_Slice_Windows_XamlTypeInfo_XamlMetaDataProviderWinRTTypeDetails()
        {
        }
    }
    [global::System.Diagnostics.CodeAnalysis.SuppressMessageAttribute("Trimming", "IL2091:UnrecognizedReflectionPattern", Justification = "Warning in trimming is not applicable because the referenced XAML types are preserved via WinRT component activation infrastructure too.")]
    internal sealed unsafe partial class Slice_MainWindowWinRTTypeDetails : global::WinRT.IWinRTExposedTypeDetails
    {
        public global::System.Runtime.InteropServices.ComWrappers.ComInterfaceEntry[] GetExposedInterfaces()
        {
            return new global::System.Runtime.InteropServices.ComWrappers.ComInterfaceEntry[]
            {
                new global::System.Runtime.InteropServices.ComWrappers.ComInterfaceEntry
                {
                    IID = global::ABI.Microsoft.UI.Xaml.Markup.IComponentConnectorMethods.IID,
                    Vtable = global::ABI.Microsoft.UI.Xaml.Markup.IComponentConnectorMethods.AbiToProjectionVftablePtr
                },
            };
        }

        public Slice_MainWindowWinRTTypeDetails()
        {
        }
    }
}
#pragma warning restore 1591
