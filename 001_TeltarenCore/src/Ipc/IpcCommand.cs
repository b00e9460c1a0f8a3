namespace Teltaren.Core.Ipc;

// PLACEHOLDER: filled under issue "IPC server".
public enum IpcCommand { Status }
