/*
 * Copies dashboard pods and components to the clipboard as JSON and pastes them back as fresh
 * copies. Copying converts the model with DashboardModelConverter, wraps that JSON string in a
 * ClipboardPayload that is serialized again, and stores it under a format name for pods or
 * components. Pasting reverses these steps and checks the payload type. It then gives the pod and
 * every nested component new ids, and returns null if anything is missing or fails. All clipboard
 * access goes through four private helpers, which use either the system clipboard or an in-memory
 * dictionary chosen at construction.
 */
using System.Windows;
using System.Buffers;
using System.Text.Json;
using System.Collections.ObjectModel;
using SimOs.Core.Dashboard.Components;
using SimOs.Core.Dashboard.Models;
using SimOs.Core.Dashboard.Serialization;

namespace SimOs.Core.Dashboard.Editor;

[ServiceRegistration(Lifetime.Singleton)]
public sealed class DashboardClipboardService
{
    /// <summary>
    /// The same options are used for writing and reading, so the camel-cased property names written
    /// on copy match what paste expects.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new()
    {
        WriteIndented = false,
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
    };

    private const string PodClipboardFormat = "SimOS.Dashboard.Pod";
    private const string ComponentClipboardFormat = "SimOS.Dashboard.Component";

    /// <summary>
    /// Null when built by the public constructor, so the system clipboard is used; the internal
    /// constructor fills it to keep clipboard data in memory.
    /// </summary>
    private readonly Dictionary<string, object?>? _testClipboard;

    public DashboardClipboardService()
    {
    }

    internal DashboardClipboardService(bool useInMemoryClipboard)
    {
        if (useInMemoryClipboard)
        {
            _testClipboard = new();
        }
    }

    private void SetClipboardData(string format, object data)
    {
        if (_testClipboard != null)
        {
            // In memory, only this format's entry is replaced and other formats stay. The system
            // clipboard path below replaces the whole clipboard content with a new data object.
            _testClipboard[format] = data;
            return;
        }
        var dataObject = new DataObject();
        dataObject.SetData(format, data);
        // copy: true asks the system to keep the data available after this application exits.
        Clipboard.SetDataObject(dataObject, copy: true);
    }

    private object? GetClipboardData(string format)
    {
        if (_testClipboard != null)
        {
            return _testClipboard.TryGetValue(format, out var data) ? data : null;
        }
        return Clipboard.GetData(format);
    }

    private bool ContainsClipboardData(string format)
    {
        if (_testClipboard != null)
        {
            return _testClipboard.ContainsKey(format);
        }
        return Clipboard.ContainsData(format);
    }

    private void ClearClipboard()
    {
        if (_testClipboard != null)
        {
            _testClipboard.Clear();
            return;
        }
        Clipboard.Clear();
    }

    public void CopyPod(PodPlacement pod)
    {
        var json = JsonSerializer.Serialize(DashboardModelConverter.ToJson(pod), JsonOptions);
        // Content holds the pod's JSON as a string, so the payload is JSON nested inside JSON.
        // Paste checks only PayloadType, not SchemaVersion.
        var payload = JsonSerializer.Serialize(new ClipboardPayload("1", "Pod", json), JsonOptions);
        SetClipboardData(PodClipboardFormat, payload);
    }

    public void CopyComponent(ComponentDefinition component)
    {
        var json = JsonSerializer.Serialize(DashboardModelConverter.ToJson(component), JsonOptions);
        var payload = JsonSerializer.Serialize(new ClipboardPayload("1", "Component", json), JsonOptions);
        SetClipboardData(ComponentClipboardFormat, payload);
    }

    public bool CanPastePod => ContainsClipboardData(PodClipboardFormat);

    public bool CanPasteComponent => ContainsClipboardData(ComponentClipboardFormat);

    public EditablePodPlacement? PastePod(EditableDashboardLayout layout, int column, int row)
        => PastePod(layout.Pods, layout.Grid, column, row);

    public EditablePodPlacement? PastePod(ObservableCollection<EditablePodPlacement> targetPods, EditableGridDefinition grid, int column, int row)
    {
        try
        {
            var data = GetClipboardData(PodClipboardFormat);
            // Anything other than a string, including no data under this format, ends the paste
            // with null.
            if (data is not string json)
            {
                return null;
            }

            var payload = JsonSerializer.Deserialize<ClipboardPayload>(json, JsonOptions);
            if (payload?.PayloadType != "Pod")
            {
                return null;
            }

            var jsonPod = JsonSerializer.Deserialize<JsonPodPlacement>(payload.Content, JsonOptions);
            if (jsonPod is null)
            {
                return null;
            }

            // The pasted pod gets a new id and the requested cell, while its other fields keep
            // their copied values, so pasting the same pod twice gives two distinct pods.
            var newPodId = Guid.CreateVersion7().ToString("N");
            jsonPod.PodId = newPodId;
            jsonPod.Column = column;
            jsonPod.Row = row;

            ReassignComponentIds(jsonPod.Components);

            var pod = DashboardModelConverter.ToDomain(jsonPod);
            var editablePod = EditablePodPlacement.FromDomain(pod, grid);

            // The pod is added to the target only after every earlier step has succeeded; any
            // exception in this block returns null instead of propagating.
            targetPods.Add(editablePod);
            return editablePod;
        }
        catch
        {
            return null;
        }
    }

    public ComponentDefinition? PasteComponent()
    {
        try
        {
            var data = GetClipboardData(ComponentClipboardFormat);
            if (data is not string json)
            {
                return null;
            }

            var payload = JsonSerializer.Deserialize<ClipboardPayload>(json, JsonOptions);
            if (payload?.PayloadType != "Component")
            {
                return null;
            }

            var jsonComponent = JsonSerializer.Deserialize<JsonComponentDefinition>(payload.Content, JsonOptions);
            if (jsonComponent is null)
            {
                return null;
            }

            ReassignComponentId(jsonComponent);

            return DashboardModelConverter.ToDomain(jsonComponent);
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// A null list, such as a component with no children, is left as it is.
    /// </summary>
    private static void ReassignComponentIds(List<JsonComponentDefinition>? components)
    {
        if (components == null)
        {
            return;
        }

        foreach (var component in components)
        {
            ReassignComponentId(component);
        }
    }

    private static void ReassignComponentId(JsonComponentDefinition component)
    {
        // Recurses through Children so every nested component gets a new id of 32 hex digits,
        // since the "N" format has no hyphens.
        component.Id = Guid.CreateVersion7().ToString("N");
        ReassignComponentIds(component.Children);
    }

    private sealed record ClipboardPayload(string SchemaVersion, string PayloadType, string Content);
}
