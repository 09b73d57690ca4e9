using System;
using System.Collections.Generic;
using System.IO;

namespace EvsaZo.Services;

/// <summary>
/// Fichero .ini de secciones y claves. Cada lectura y cada escritura van al disco, así varias
/// instancias pueden escribir secciones distintas del mismo fichero sin pisarse.
/// </summary>
public class IniFile
{
    /// <summary>Las escrituras de todas las instancias leen y reescriben el fichero de una en una.</summary>
    private static readonly object WriteLock = new();
    private readonly string _path;

    /// <summary>No crea el fichero: solo la primera escritura lo hace.</summary>
    public IniFile(string path)
    {
        _path = path;
    }

    /// <summary>Valor de la clave tal cual (sin recortar); el valor por defecto solo si la clave no está.</summary>
    public string Read(string section, string key, string defaultValue = "")
    {
        if (!File.Exists(_path)) return defaultValue;
        var lines = File.ReadAllLines(_path);
        int index = FindKey(lines, section, key, out _);
        return index < 0 ? defaultValue : lines[index].Substring(lines[index].IndexOf('=') + 1);
    }

    /// <summary>Escribe la clave en su sección (creándolas si faltan) y guarda el fichero en el acto.</summary>
    public void Write(string section, string key, string value)
    {
        lock (WriteLock)
        {
        var lines = new List<string>(File.Exists(_path) ? File.ReadAllLines(_path) : Array.Empty<string>());
        int index = FindKey(lines, section, key, out int sectionEnd);
        if (index >= 0)
            lines[index] = $"{key}={value}";
        else if (sectionEnd >= 0)
            lines.Insert(sectionEnd, $"{key}={value}");
        else
        {
            lines.Add($"[{section}]");
            lines.Add($"{key}={value}");
        }
        File.WriteAllLines(_path, lines);
        }
    }

    /// <summary>
    /// Línea de la clave dentro de la sección, o -1. <paramref name="sectionEnd"/> es donde
    /// insertar una clave nueva en esa sección (-1 si la sección no existe).
    /// </summary>
    private static int FindKey(IReadOnlyList<string> lines, string section, string key, out int sectionEnd)
    {
        sectionEnd = -1;
        bool inSection = false;
        for (int i = 0; i < lines.Count; i++)
        {
            string line = lines[i].Trim();
            if (line.StartsWith('[') && line.EndsWith(']'))
            {
                if (inSection) return -1;
                inSection = string.Equals(line[1..^1].Trim(), section, StringComparison.OrdinalIgnoreCase);
                if (inSection) sectionEnd = i + 1;
                continue;
            }
            if (!inSection) continue;
            int eq = lines[i].IndexOf('=');
            if (eq > 0 && string.Equals(lines[i][..eq].Trim(), key, StringComparison.OrdinalIgnoreCase))
                return i;
            if (line.Length > 0) sectionEnd = i + 1;
        }
        return -1;
    }
}
