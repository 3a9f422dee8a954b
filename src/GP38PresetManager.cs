using System.Collections.Generic;
using System.IO;
using System.Linq;
using Newtonsoft.Json;
using UnityEngine;
using Model;
using KeyValue.Runtime;
using Serilog;
using GP38Scripts;

/// <summary>
/// Stores presets as one "key=value" line per setting, in a folder per model identifier under the
/// game's persistent data path, so a preset lists and loads only for cars sharing that identifier
/// unless a source model is named.
/// </summary>
public static class GP38PresetManager
{
    private static readonly Serilog.ILogger _logger = Log.ForContext(typeof(GP38PresetManager));
    // Base directory for all presets
    private const string PRESET_DIRECTORY = "LocoPresets";
    private static string PresetBasePath => Path.Combine(Application.persistentDataPath, PRESET_DIRECTORY);
    private const string FILE_EXTENSION = ".preset";

    // Static preset keys that we want to save if they exist (only for GP38-2)
    private static readonly string[] StaticPresetKeys = new string[]
    {
        "stbcx", "stbcy", "stbcz", "stbz", // Steam generator positions
        "hornoffX", "hornoffY", "hornoffZ" // Horn position
    };

    /// <summary>
    /// Runs once on first use of the class, so listing, loading and deleting can assume the base
    /// folder exists; a failure here would make the type unusable for the whole session.
    /// </summary>
    static GP38PresetManager()
    {
        // Ensure base directory exists
        EnsureDirectoryExists(PresetBasePath);
    }

    /// <summary>
    /// Collects every key that a part handler on the car (including inactive children) reads, plus
    /// the fixed keys, so saving and loading walk the same key set; handlers with an empty key are
    /// skipped and duplicates collapse in the set.
    /// </summary>
    private static HashSet<string> GetDynamicPresetKeys(Car car)
    {
        var keys = new HashSet<string>();

        var keyValueHandlers = car.GetComponentsInChildren<KeyValueObjectHandler>(true);
        var intHandlers = car.GetComponentsInChildren<KeyValueIntObjectHandler>(true);

        foreach (var handler in keyValueHandlers)
        {
            if (!string.IsNullOrEmpty(handler.keyValue))
            {
                keys.Add(handler.keyValue);
            }
        }

        foreach (var handler in intHandlers)
        {
            if (!string.IsNullOrEmpty(handler.keyValue))
            {
                keys.Add(handler.keyValue);
            }
        }

        // Add static keys
        keys.UnionWith(StaticPresetKeys);

        return keys;
    }

    private static string GetModelPresetPath(Car car)
    {
        // This is the model identifier, to
        // find similar models (i.e., SW1500, SW1550)
        string modelIdentifier = car.DefinitionInfo.Definition.ModelIdentifier;
        return Path.Combine(PresetBasePath, modelIdentifier);
    }

    /// <summary>
    /// Gets the path for a specific model's presets
    /// </summary>
    private static string GetModelPresetPath(string modelId)
    {
        return Path.Combine(PresetBasePath, modelId);
    }

    /// <summary>
    /// Ensures that a directory exists, creating it if necessary
    /// </summary>
    private static void EnsureDirectoryExists(string path)
    {
        if (!Directory.Exists(path))
        {
            Directory.CreateDirectory(path);
        }
    }

    /// <summary>
    /// Gets all available locomotive models that have preset folders
    /// </summary>
    /// <returns>An array of model identifiers that have preset folders</returns>
    public static string[] GetAvailableLocomotiveModels()
    {
        try
        {
            EnsureDirectoryExists(PresetBasePath);

            // Get all subdirectories in the preset base directory
            return Directory.GetDirectories(PresetBasePath)
                .Select(path => Path.GetFileName(path))
                .Where(modelId => !string.IsNullOrEmpty(modelId))
                .OrderBy(modelId => modelId)
                .ToArray();
        }
        catch (System.Exception ex)
        {
            _logger.Error("GP38PresetManager: Error getting available locomotive models: {Message}", ex.Message);
            // Callers get an empty list rather than an exception, so a menu built from this stays
            // usable when the folder can't be read.
            return new string[0];
        }
    }

    /// <summary>
    /// Gets all available presets for a specific locomotive model
    /// </summary>
    /// <param name="modelId">The model identifier</param>
    /// <returns>An array of preset names for that model</returns>
    public static string[] GetAvailablePresetsForModel(string modelId)
    {
        try
        {
            string presetPath = GetModelPresetPath(modelId);
            // Creates the model folder as a side effect, so merely listing an unknown model leaves
            // an empty folder behind, which later shows up in the model list.
            EnsureDirectoryExists(presetPath);

            // Find all .preset files in the model-specific directory
            return Directory.GetFiles(presetPath, "*" + FILE_EXTENSION)
                .Select(path => Path.GetFileNameWithoutExtension(path))
                .ToArray();
        }
        catch (System.Exception ex)
        {
            _logger.Error("GP38PresetManager: Error getting presets for model {ModelId}: {Message}", modelId, ex.Message);
            return new string[0];
        }
    }

    /// <summary>
    /// Loads a preset into a car
    /// </summary>
    public static void LoadPreset(Car car, string presetName, bool loadParts = true, bool loadColors = true)
    {
        LoadPresetFromModel(car, car.DefinitionInfo.Definition.ModelIdentifier, presetName, loadParts, loadColors);
    }

    /// <summary>
    /// Loads a preset from a specific model directory to the target car
    /// </summary>
    public static void LoadPresetFromModel(Car car, string sourceModelId, string presetName, bool loadParts = true, bool loadColors = true)
    {
        try
        {
            // Get the path from the source model
            string presetPath = GetModelPresetPath(sourceModelId);
            // The name is sanitized the same way as in saving and deleting, so "a/b" maps to the
            // file "ab.preset" in all three.
            string filePath = Path.Combine(presetPath, SanitizeFileName(presetName) + FILE_EXTENSION);

            if (!File.Exists(filePath))
            {
                _logger.Error("GP38PresetManager: Preset file not found: {FilePath}", filePath);
                return;
            }

            // Read and parse the preset
            var preset = File.ReadAllLines(filePath)
                .Where(line => !string.IsNullOrWhiteSpace(line))
                .Select(line => line.Split(new[] { '=' }, 2))
                .Where(parts => parts.Length == 2)
                .ToDictionary(parts => parts[0], parts => parts[1]);

            // Apply the preset
            if (loadParts)
            {
                LoadParts(car, preset);
            }
            if (loadColors)
            {
                // Colors are applied half a second later and the custom-color restore 0.3 seconds
                // later, both as coroutines on the car; if the car is destroyed first, neither
                // runs.
                car.StartCoroutine(LoadColorsWithDelay(car, preset, 0.5f)); // Half second delay

                // Restore custom color initialization
                var colorManager = car.GetComponent<ColorSyncManager>();
                // Adds the sync manager when missing so the delayed restore always has a target.
                if (colorManager == null)
                {
                    colorManager = car.gameObject.AddComponent<ColorSyncManager>();
                    colorManager.Initialize(car, null);
                }

                // Use a coroutine to ensure proper timing
                car.StartCoroutine(DelayedColorRestore(colorManager));
            }

            _logger.Information("GP38PresetManager: Loaded preset {PresetName} from {SourceModelId} to {ModelId}", presetName, sourceModelId, car.DefinitionInfo.Definition.ModelIdentifier);
        }
        catch (System.Exception ex)
        {
            _logger.Error("GP38PresetManager: Error loading preset: {Message}", ex.Message);
        }
    }

    // Restores custom colors after a short delay
    private static System.Collections.IEnumerator DelayedColorRestore(ColorSyncManager colorManager)
    {
        // Wait a short time to ensure other color assignments have completed
        yield return new WaitForSeconds(0.3f);
        colorManager.RestoreFromPreset();
    }

    // Applies part values from a preset
    private static void LoadParts(Car car, Dictionary<string, string> preset)
    {
        var keyValueObject = car.KeyValueObject;
        var keys = GetDynamicPresetKeys(car);

        // Apply preset values
        foreach (var key in keys)
        {
            // Only keys the car currently has handlers for are applied; preset entries for other
            // keys are ignored, and unparsable values are written as Null.
            if (preset.TryGetValue(key, out string serialized))
            {
                keyValueObject.Set(key, DeserializeValue(serialized), default(KeyValue.Runtime.SetValueOrigin));
            }
        }
    }

    // Applies colors from a preset after a delay
    private static System.Collections.IEnumerator LoadColorsWithDelay(Car car, Dictionary<string, string> preset, float delay)
    {
        // First wait for any other initial delays to complete
        yield return new WaitForSeconds(delay);

        // Load color scheme
        if (preset.TryGetValue("_colorScheme", out string colorSchemeStr))
        {
            var schemeValue = DeserializeValue(colorSchemeStr);
            // A scheme that failed to parse is skipped so the car keeps its current colors instead
            // of being cleared.
            if (!schemeValue.IsNull)
            {
                car.KeyValueObject["_colorScheme"] = schemeValue;
                // Writing the key alone does not repaint here; the controller's non-public update
                // is invoked by reflection to apply it now.
                InvokeUpdateForColorScheme(car, schemeValue);
            }
        }

        // Load custom colorizers
        var colorizers = car.GetComponentsInChildren<CustomColorizer>();
        foreach (var colorizer in colorizers)
        {
            string colorKey = "colorizer_" + colorizer.colorizerName;
            if (preset.TryGetValue(colorKey, out string colorValue))
            {
                if (UnityEngine.ColorUtility.TryParseHtmlString(colorValue, out Color color))
                {
                    colorizer.ApplyColor(color);

                    // Store color on parent car if possible
                    CustomColorizerExtensions.SetColor(colorizer, car, colorValue);
                }
            }

            // Load sync value
            if (preset.TryGetValue(colorKey + "_sync", out string syncValue))
            {
                // bool.Parse throws on anything but "True"/"False" (any case); inside this
                // coroutine that stops the rest of the color load, palette included.
                colorizer.isLinkedToCarColor = bool.Parse(syncValue);
            }
        }

        // Load palette
        var colorController = car.GetComponentInChildren<RollingStock.CarColorController>();
        if (colorController != null)
        {
            // First clear the default palette to avoid the gray swatches
            colorController.palette.Clear();

            // Then add the colors from the preset
            int index = 0;
            // Reads palette_0, palette_1, … and stops at the first missing index, so a gap
            // truncates the palette; entries that fail to parse are skipped but don't stop the
            // loop.
            while (preset.TryGetValue($"palette_{index}", out string colorHex))
            {
                // Saved entries lack the leading '#', e.g. "FF0000FF", which TryParseHtmlString
                // needs to read them as hex.
                if (UnityEngine.ColorUtility.TryParseHtmlString("#" + colorHex, out Color color))
                {
                    colorController.palette.Add(color);
                }
                index++;
            }
        }
    }

    /// <summary>
    /// Saves a preset for a car
    /// </summary>
    public static void SavePreset(Car car, string presetName)
    {
        try
        {
            EnsureDirectoryExists(GetModelPresetPath(car));

            var preset = new Dictionary<string, string>();
            var keyValueObject = car.KeyValueObject;

            // Save color scheme as JSON to preserve all color variables
            var colorScheme = RollingStock.CarColorScheme.From(car.KeyValueObject["_colorScheme"]);
            var colorSchemeDict = new Dictionary<string, string>
            {
                { "base", colorScheme.BaseHex },
                { "decal", colorScheme.DecalHex }
            };
            // Written as "Dictionary:{json}", the same "Type:payload" form DeserializeValue
            // expects, so loading rebuilds it as a dictionary of string values.
            preset["_colorScheme"] = $"{ValueType.Dictionary}:{JsonConvert.SerializeObject(colorSchemeDict)}";

            // Save all dynamic and static keys
            var keys = GetDynamicPresetKeys(car);

            foreach (var key in keys)
            {
                Value value = keyValueObject.Get(key);
                // Null values are written as "null", which has no ':' and so loads back as Null
                // and is then written to the key.
                preset[key] = !value.IsNull ? SerializeValue(value) : "null";
            }

            // Save custom colorizers
            var colorizers = car.GetComponentsInChildren<CustomColorizer>();
            foreach (var colorizer in colorizers)
            {
                var colorizerKey = "colorizer_" + colorizer.colorizerName;

                // Use the extension class to get the current color
                string currentColor = colorizer.GetCurrentColorString(car);

                if (!string.IsNullOrEmpty(currentColor))
                {
                    // A colorizer with no stored color gets no color line but still gets its sync
                    // line.
                    preset[colorizerKey] = currentColor;
                }

                // Save sync setting
                preset[colorizerKey + "_sync"] = colorizer.isLinkedToCarColor.ToString();
            }

            // Save palette
            var colorController = car.GetComponentInChildren<RollingStock.CarColorController>();
            if (colorController != null)
            {
                for (int i = 0; i < colorController.palette.Count; i++)
                {
                    preset[$"palette_{i}"] = ColorUtility.ToHtmlStringRGBA(colorController.palette[i]);
                }
            }

            // Write to file
            string path = Path.Combine(GetModelPresetPath(car), SanitizeFileName(presetName) + FILE_EXTENSION);
            // Overwrites an existing preset of the same name without warning.
            System.IO.File.WriteAllLines(path, preset.Select(kvp => $"{kvp.Key}={kvp.Value}"));

            _logger.Information("GP38PresetManager: Saved preset to {FilePath}", path);
        }
        catch (System.Exception ex)
        {
            _logger.Error("GP38PresetManager: Error saving preset: {Message}", ex.Message);
        }
    }

    /// <summary>
    /// Lists available presets for a car (legacy method for backward compatibility)
    /// </summary>
    public static string[] GetAvailablePresets(Car car)
    {
        return GetAvailablePresetsForModel(car.DefinitionInfo.Definition.ModelIdentifier);
    }

    /// <summary>
    /// Deletes a preset
    /// </summary>
    public static void DeletePreset(Car car, string presetName)
    {
        try
        {
            string presetPath = GetModelPresetPath(car);
            string filePath = Path.Combine(presetPath, SanitizeFileName(presetName) + FILE_EXTENSION);

            // Deleting a missing preset does nothing and logs nothing.
            if (File.Exists(filePath))
            {
                File.Delete(filePath);
                _logger.Information("GP38PresetManager: Deleted preset: {FilePath}", filePath);
            }
        }
        catch (System.Exception ex)
        {
            _logger.Error("GP38PresetManager: Error deleting preset: {Message}", ex.Message);
        }
    }

    /// <summary>
    /// Looked up by name on each call; if the method is renamed or removed the scheme key is still
    /// set, but only an error is logged.
    /// </summary>
    private static void InvokeUpdateForColorScheme(Car car, Value schemeValue)
    {
        var colorController = car.GetComponentInChildren<RollingStock.CarColorController>();
        if (colorController == null) return;

        var methodInfo = typeof(RollingStock.CarColorController).GetMethod(
            "UpdateForColorScheme",
            System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic);

        if (methodInfo != null)
        {
            methodInfo.Invoke(colorController, new object[] { schemeValue });
        }
        else
        {
            _logger.Error("GP38PresetManager: Failed to find UpdateForColorScheme method in CarColorController");
        }
    }

    private static string SanitizeFileName(string fileName)
    {
        char[] invalidChars = System.IO.Path.GetInvalidFileNameChars();
        // Only strips characters; a name made entirely of invalid characters becomes empty and
        // yields the file ".preset".
        return new string(fileName.Where(c => !invalidChars.Contains(c)).ToArray());
    }

    /// <summary>
    /// Format is "Type:text", e.g. "Int:3"; DeserializeValue splits on the first ':' so string
    /// payloads may contain ':'.
    /// </summary>
    private static string SerializeValue(Value value)
    {
        // Serialize Value to portable string
        return $"{value.Type}:{value.ToString()}";
    }

    private static Value DeserializeValue(string serialized)
    {
        var parts = serialized.Split(new[] { ':' }, 2);
        // Anything malformed, of an unknown type, or failing to parse becomes Null rather than
        // throwing.
        if (parts.Length != 2) return Value.Null();

        if (System.Enum.TryParse(parts[0], out ValueType type))
        {
            switch (type)
            {
                case ValueType.Bool:
                    if (bool.TryParse(parts[1], out bool boolVal))
                        return Value.Bool(boolVal);
                    break;
                case ValueType.Int:
                    if (int.TryParse(parts[1], out int intVal))
                        return Value.Int(intVal);
                    break;
                case ValueType.Float:
                    // Parsed with the current culture, so a file written under one decimal
                    // separator may not parse under another and then loads as Null.
                    if (float.TryParse(parts[1], out float floatVal))
                        return Value.Float(floatVal);
                    break;
                case ValueType.String:
                    return Value.String(parts[1]);
                case ValueType.Dictionary:
                    // Try to deserialize dictionary from JSON
                    try
                    {
                        var dict = JsonConvert.DeserializeObject<Dictionary<string, string>>(parts[1]);
                        var result = new Dictionary<string, Value>();

                        // A JSON literal "null" gives a null dictionary; the resulting exception
                        // is caught below and the value loads as Null.
                        foreach (var kvp in dict)
                        {
                            result[kvp.Key] = Value.String(kvp.Value);
                        }

                        return Value.Dictionary(result);
                    }
                    catch (System.Exception ex)
                    {
                        _logger.Error("GP38PresetManager: Failed to deserialize dictionary value: {Serialized}. Error: {Message}", serialized, ex.Message);
                    }
                    break;
            }
        }
        return Value.Null();
    }
}
