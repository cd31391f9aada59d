using System;
using INIParser;

// Prints every section of the INI file given as the first argument, then its keys.
var ini = new IniFile(args[0]);
foreach (string section in ini.Sections)
{
    Console.WriteLine($"[{section}]");
    foreach (string key in ini.GetKeys(section))
        Console.WriteLine($"{key}={ini[section, key]}");
}
