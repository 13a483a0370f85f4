/*
 * Records every message passed to Application.logMessageReceived from construction until Dispose,
 * so tests hold it in a using declaration. Has matches entries by log type and substring.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

/// <summary>Collects what the scripts log while a test runs.</summary>
public sealed class LogCapture : IDisposable
{
    public readonly List<(string message, LogType type)> Lines = new List<(string, LogType)>();
    public LogCapture() => Application.logMessageReceived += OnLog;
    void OnLog(string message, string stackTrace, LogType type) => Lines.Add((message, type));
    public bool Has(LogType type, string part) => Lines.Exists(l => l.type == type && l.message.Contains(part));
    public void Dispose() => Application.logMessageReceived -= OnLog;
}
