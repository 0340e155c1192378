/*
 * Imports a symbol table file into one program of a STEP 7 project by creating the COM application
 * object from the given CLSID, locating the project and program through ComNavigation, and calling
 * the program's symbol table Import. Problems found after the file checks come back as an
 * anonymous object with success false and an error message rather than as exceptions.
 */
using System;
using System.Runtime.InteropServices;
using Step7ComHelper.Helpers;

namespace Step7ComHelper.Handlers;

/// <summary>
/// Handles importing a symbol table into STEP 7 programs via COM.
/// </summary>
public static class SymbolTableImportHandler
{
    private const int S7SymImportOverwriteNameLeading = 1;

    public static object DoImportSymbolTable(Guid simaticClsid, string projectPath, string programName, string symbolPath)
    {
        // Input checks run before the COM object exists, so these early returns have nothing to
        // release.
        if (string.IsNullOrEmpty(symbolPath))
            return new { success = false, error = "symbolPath is required" };

        if (!System.IO.File.Exists(symbolPath))
            return new { success = false, error = $"Symbol table file not found: {symbolPath}" };

        // With throwOnError true an unknown CLSID throws here, outside the try, so it reaches the
        // caller.
        dynamic simatic = Activator.CreateInstance(Type.GetTypeFromCLSID(simaticClsid, true))!;
        try
        {
            dynamic? project = ComNavigation.FindProject(simatic, projectPath);
            if (project == null)
                return new { success = false, error = $"Project not found: {projectPath}" };

            dynamic? program = ComNavigation.FindProgram(project, programName);
            if (program == null)
                return new { success = false, error = $"Program not found: {programName}" };

            dynamic? symbolTable = null;
            // A throwing property read is swallowed so it is reported as the not-found error
            // below.
            try { symbolTable = program.SymbolTable; } catch { }
            if (symbolTable == null)
                return new { success = false, error = $"Symbol table not found in program: {programName}" };

            // Import's return value is cast to int and reported as the number imported.
            int count = (int)symbolTable.Import(symbolPath, S7SymImportOverwriteNameLeading);
            return new { success = true, imported = count };
        }
        catch (Exception ex)
        {
            return new { success = false, error = $"ImportSymbolTable failed: {ex.Message}" };
        }
        finally
        {
            // Runs after every return inside the try, including the not-found ones.
            System.Runtime.InteropServices.Marshal.ReleaseComObject(simatic);
        }
    }
}
