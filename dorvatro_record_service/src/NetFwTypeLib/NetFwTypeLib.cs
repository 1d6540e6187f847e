/*
 * Declares the COM interop types used to edit Windows Firewall exceptions from managed code. A
 * caller goes from INetFwMgr.LocalPolicy to INetFwPolicy.CurrentProfile. From that INetFwProfile
 * it reaches two collections: GloballyOpenPorts, which holds INetFwOpenPort entries keyed by port
 * and protocol, and AuthorizedApplications, which holds INetFwAuthorizedApplication entries keyed
 * by image file name. Each type carries ComImport and TypeIdentifier, so the runtime matches it to
 * the COM type by GUID. Each member is InternalCall, so COM supplies it at run time and no code
 * here implements it.
 */
namespace NetFwTypeLib
{
    using System;
    using System.Collections;
    using System.Diagnostics.CodeAnalysis;
    using System.Runtime.CompilerServices;
    using System.Runtime.InteropServices;
    using System.Runtime.Versioning;
    using System.Security;
    using System.Security.Permissions;

    /// <summary>
    /// One program allowed through the firewall. Name is only a label; ProcessImageFileName is the
    /// key that INetFwAuthorizedApplications.Remove takes.
    /// </summary>
    [ComImport, Guid("B5E64FFA-C2C5-444E-A301-FB5E00018050"), TypeIdentifier]
    public interface INetFwAuthorizedApplication
    {
        [DispId(1)]
        string Name { [DispId(1), MethodImpl(MethodImplOptions.InternalCall)] [return: MarshalAs(UnmanagedType.BStr)] get; [DispId(1), MethodImpl(MethodImplOptions.InternalCall)] [param: In, MarshalAs(UnmanagedType.BStr)] set; }
        
        [DispId(2)]
        string ProcessImageFileName { [DispId(2), MethodImpl(MethodImplOptions.InternalCall)] [return: MarshalAs(UnmanagedType.BStr)] get; [DispId(2), MethodImpl(MethodImplOptions.InternalCall)] [param: In, MarshalAs(UnmanagedType.BStr)] set; }
        
        [DispId(6)]
        bool Enabled { [DispId(6), MethodImpl(MethodImplOptions.InternalCall)] get; [DispId(6), MethodImpl(MethodImplOptions.InternalCall)] [param: In] set; }
        
    }

    [Guid("644EFD52-CCF9-486C-97A2-39F352570B30"), ComImport, TypeIdentifier]
    public interface INetFwAuthorizedApplications : IEnumerable
    {
        /// <summary>
        /// Takes an entry the caller has already filled in. Remove later finds it by image file
        /// name, not by Name.
        /// </summary>
        [DispId(2), MethodImpl(MethodImplOptions.InternalCall)]
        void Add([In, MarshalAs(UnmanagedType.Interface)] INetFwAuthorizedApplication app);
        [DispId(3), MethodImpl(MethodImplOptions.InternalCall)]
        void Remove([In, MarshalAs(UnmanagedType.BStr)] string imageFileName);
        /// <summary>
        /// Dispatch ID -4 is the standard COM new-enum ID. The custom marshaler wraps the returned
        /// enumerator as an IEnumerator so foreach works over the collection.
        /// </summary>
        [DispId(-4), MethodImpl(MethodImplOptions.InternalCall)]
        [return: MarshalAs(UnmanagedType.CustomMarshaler, MarshalType = "System.Runtime.InteropServices.CustomMarshalers.EnumeratorToEnumVariantMarshaler, CustomMarshalers, Version=4.0.0.0, Culture=neutral, PublicKeyToken=b03f5f7f11d50a3a")]
        new IEnumerator GetEnumerator();
    }

    [Guid("F7898AF5-CAC4-4632-A2EC-DA06E5111AF2"), ComImport, TypeIdentifier]
    public interface INetFwMgr
    {
        /// <summary>
        /// Start of the chain: LocalPolicy, then CurrentProfile, then the port or application
        /// collections.
        /// </summary>
        [DispId(1)]
        INetFwPolicy LocalPolicy { [DispId(1), MethodImpl(MethodImplOptions.InternalCall)] [return: MarshalAs(UnmanagedType.Interface)] get; }
    }

    [Guid("E0483BA0-47FF-4D9C-A6D6-7741D0B195F7"), ComImport, TypeIdentifier]
    public interface INetFwOpenPort
    {
        [DispId(1)]
        string Name { [DispId(1), MethodImpl(MethodImplOptions.InternalCall)] [return: MarshalAs(UnmanagedType.BStr)] get; [DispId(1), MethodImpl(MethodImplOptions.InternalCall)] [param: In, MarshalAs(UnmanagedType.BStr)] set; }
        
        [DispId(3)]
        NET_FW_IP_PROTOCOL_ Protocol { [DispId(3), MethodImpl(MethodImplOptions.InternalCall)] get; [DispId(3), MethodImpl(MethodImplOptions.InternalCall)] [param: In] set; }
        
        /// <summary>
        /// Port number of the exception. Together with Protocol it forms the key that
        /// INetFwOpenPorts.Remove uses.
        /// </summary>
        [DispId(4)]
        int Port { [DispId(4), MethodImpl(MethodImplOptions.InternalCall)] get; [DispId(4), MethodImpl(MethodImplOptions.InternalCall)] [param: In] set; }
        
        /// <summary>
        /// Which remote addresses may reach the port, as a NET_FW_SCOPE_ value.
        /// </summary>
        [DispId(5)]
        NET_FW_SCOPE_ Scope { [DispId(5), MethodImpl(MethodImplOptions.InternalCall)] get; [DispId(5), MethodImpl(MethodImplOptions.InternalCall)] [param: In] set; }
        
        [DispId(7)]
        bool Enabled { [DispId(7), MethodImpl(MethodImplOptions.InternalCall)] get; [DispId(7), MethodImpl(MethodImplOptions.InternalCall)] [param: In] set; }
        
    }

    [Guid("C0E9D7FA-E07E-430A-B19A-090CE82D92E2"), TypeIdentifier, ComImport]
    public interface INetFwOpenPorts : IEnumerable
    {
        [DispId(2), MethodImpl(MethodImplOptions.InternalCall)]
        void Add([In, MarshalAs(UnmanagedType.Interface)] INetFwOpenPort Port);
        /// <summary>
        /// Removes by the pair of port number and protocol, so a TCP entry and a UDP entry on the
        /// same port must be removed separately.
        /// </summary>
        [DispId(3), MethodImpl(MethodImplOptions.InternalCall)]
        void Remove([In] int portNumber, [In] NET_FW_IP_PROTOCOL_ ipProtocol);
        [MethodImpl(MethodImplOptions.InternalCall), DispId(-4)]
        [return: MarshalAs(UnmanagedType.CustomMarshaler, MarshalType = "System.Runtime.InteropServices.CustomMarshalers.EnumeratorToEnumVariantMarshaler, CustomMarshalers, Version=4.0.0.0, Culture=neutral, PublicKeyToken=b03f5f7f11d50a3a")]
        new IEnumerator GetEnumerator();
    }

    [ComImport, TypeIdentifier, Guid("D46D2478-9AC9-4008-9DC7-5563CE5536CC")]
    public interface INetFwPolicy
    {
        [DispId(1)]
        INetFwProfile CurrentProfile { [DispId(1), MethodImpl(MethodImplOptions.InternalCall)] [return: MarshalAs(UnmanagedType.Interface)] get; }
    }

    [Guid("174A0DDA-E9F9-449D-993B-21AB667CA456"), ComImport, TypeIdentifier]
    public interface INetFwProfile
    {
        /// <summary>
        /// Ports opened for every program, as opposed to AuthorizedApplications, which opens by
        /// executable.
        /// </summary>
        [DispId(8)]
        INetFwOpenPorts GloballyOpenPorts { [DispId(8), MethodImpl(MethodImplOptions.InternalCall)] [return: MarshalAs(UnmanagedType.Interface)] get; }
        
        [DispId(10)]
        INetFwAuthorizedApplications AuthorizedApplications { [DispId(10), MethodImpl(MethodImplOptions.InternalCall)] [return: MarshalAs(UnmanagedType.Interface)] get; }
        
    }

    [TypeIdentifier("58fbcf7c-e7a9-467c-80b3-fc65e8fcca08", "NetFwTypeLib.NET_FW_IP_PROTOCOL_")]
    public enum NET_FW_IP_PROTOCOL_
    {
        /// <summary>
        /// 0x100 is 256, one above the largest 8-bit IP protocol number, so it cannot clash with a
        /// real protocol. TCP is 6 and UDP is 17 (0x11), their standard IP protocol numbers.
        /// </summary>
        NET_FW_IP_PROTOCOL_ANY = 0x100,
        NET_FW_IP_PROTOCOL_TCP = 6,
        NET_FW_IP_PROTOCOL_UDP = 0x11
    }

    [TypeIdentifier("58fbcf7c-e7a9-467c-80b3-fc65e8fcca08", "NetFwTypeLib.NET_FW_SCOPE_")]
    public enum NET_FW_SCOPE_
    {
        /// <summary>
        /// Declared out of numeric order, but the values still run from 0 to 3, with MAX as the
        /// last.
        /// </summary>
        NET_FW_SCOPE_ALL = 0,
        NET_FW_SCOPE_CUSTOM = 2,
        NET_FW_SCOPE_LOCAL_SUBNET = 1,
        NET_FW_SCOPE_MAX = 3
    }
}
