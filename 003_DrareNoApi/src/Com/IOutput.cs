/*
 * Declares the COM interface that Output implements, with every string parameter marshalled as
 * null-terminated UTF-16. It covers loading and parameters, initialization and release, building
 * content from fields, signals, objects and files, execution, and error retrieval. The Guid and
 * member order fix the contract that COM clients bind to.
 */
using System;
using System.Runtime.InteropServices;

namespace DrareNo.Api.Com {
  [ComVisible(true)]
  [Guid("05d3e675-b926-443c-8263-2ac0bad636ae")]
  public interface IOutput {
    bool Load ([MarshalAs (UnmanagedType.LPWStr)] String file);
    bool SetParameter ([MarshalAs (UnmanagedType.LPWStr)] String label,
                       [MarshalAs (UnmanagedType.LPWStr)] String value);
    bool Initialize ([MarshalAs (UnmanagedType.LPWStr)] String iniFile,
                     [MarshalAs (UnmanagedType.LPWStr)] String logFile,
                     [MarshalAs (UnmanagedType.LPWStr)] String trace);
    bool InitializeFromBuffer ([MarshalAs (UnmanagedType.LPWStr)] String iniFile,
                               [MarshalAs (UnmanagedType.LPWStr)] String logFile,
                               [MarshalAs (UnmanagedType.LPWStr)] String trace);
    bool Release();
    bool CloseConnections();
    bool Setup();
    bool Register();
    void SetField ([MarshalAs (UnmanagedType.LPWStr)] String label,
                   [MarshalAs (UnmanagedType.LPWStr)] String value);
    void AddField ([MarshalAs (UnmanagedType.LPWStr)] String currentType,
                   [MarshalAs (UnmanagedType.LPWStr)] String currentName);
    bool AddSignal ([MarshalAs (UnmanagedType.LPWStr)] String currentType,
                    [MarshalAs (UnmanagedType.LPWStr)] String currentName);
    bool AddObject ([MarshalAs (UnmanagedType.LPWStr)] String currentType,
                    [MarshalAs (UnmanagedType.LPWStr)] String currentName);
    /// <summary>
    /// In Output, paths given here are queued until the next AddObject call, which takes the whole
    /// queue.
    /// </summary>
    bool AddFile ([MarshalAs (UnmanagedType.LPWStr)] String path);
    bool Execute ([MarshalAs (UnmanagedType.LPWStr)] String path);
    /// <summary>
    /// `result` is a file path that receives an XML error description, not the error text itself.
    /// </summary>
    bool GetLastError ([MarshalAs (UnmanagedType.LPWStr)] String result);
    void ClearLastError();
  }
}
