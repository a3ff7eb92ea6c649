using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using Microsoft.CodeAnalysis;

namespace AlriMex.TemplateProcessing;

/// <summary>
/// Build up a set of assemblies to reference.
/// This is a fluent style class; methods on it always return <c>this</c> and usually are chained.
/// By default, a set of default assemblies will be added on construction, but this can be disabled.
/// Adds on (for example) the System.Runtime assembly excluding their dependencies.
///
/// We currently only add assemblies that exist on disk this way, the rest are ignored by CreateCompilation.
/// </summary>
public class MetadataReferenceGatherer
{
    /// <summary>
    /// Get the current set of metadata references.
    /// This will change over time as more are added.
    /// </summary>
    public IReadOnlyCollection<MetadataReference> MetadataReferences => metadataReferences;

    //Current set of references; we use a hashset so we don't have to worry about adding two references to the same file
    //and so dependency lists are minimised in size.
    private readonly HashSet<PortableExecutableReference> metadataReferences = new();

    //0----------------------------------------------
    #region fluent

    /// <summary>
    /// Construct a default collection. If <paramref name="addDefaultReferences"/>. it will add the default collection of
    /// references.
    /// </summary>
    /// <param name="addDefaultReferences">
    /// If true it will add the default references,
    /// otherwise the references collection is empty.
    /// </param>
    public MetadataReferenceGatherer(bool addDefaultReferences)
    {
        // The defaults are in place before any chained call, so later additions of the same files
        // are no-ops.
        if (addDefaultReferences)
            AddDefaultReferences();
    }

    /// <summary>
    /// Attempt to add an assembly to the set of references.
    /// </summary>
    /// <param name="assemblyDll">A physical path or filename to find an assembly at (e.g. System.Text.Regex.dll).</param>
    /// <returns>True if this worked, otherwise false.</returns>
    public bool MaybeAddAssembly(string assemblyDll)
    {
        //Early bailout
        if (string.IsNullOrEmpty(assemblyDll)) return false;

        //Fully process path
        string pathFile = Path.GetFullPath(assemblyDll);

        //Check if it exists
        if (!File.Exists(pathFile))
        {
            //try default path:
            // (GetDirectoryName returns the path with no trailing slash)
            string defaultPath = Path.GetDirectoryName(typeof(object).Assembly.Location);
            // Path.Combine returns assemblyDll unchanged when it is already rooted, so this
            // fallback only helps bare or relative names, which are then resolved against the
            // runtime's core library directory instead of the working directory.
            pathFile = Path.Combine(defaultPath, assemblyDll);
            if (!File.Exists(pathFile)) return false;
        }

        //Check if already in the collection
        if (metadataReferences.Any(r => r.FilePath == pathFile))
            return true;
        //else
        try
        {
            //Add to the internal collection of assemblies
            var metadataReference = MetadataReference.CreateFromFile(pathFile);
            // Duplicates are kept out by the FilePath check above. That check is an exact string
            // match on the full path, so two spellings of the same file would both be added.
            metadataReferences.Add(metadataReference);
        }
        catch
        {
            // Any load failure, such as an unreadable or non-assembly file, leaves the set
            // unchanged.
            return false;
        }

        return true;
    }

    /// <summary>
    /// Adds a MetadataReference based on the location of the type's assembly.
    /// </summary>
    /// <param name="type">The type whose assembly we should add.</param>
    /// <returns>True if it worked, otherwise false.</returns>
    public bool MaybeAddAssembly(Type type)
    {
        // The lookup sits inside the try because a null type, or an assembly with no file
        // location, fails here or in CreateFromFile; either way the caller gets false and nothing
        // is added.
        try
        {
            //Check if it's already in the collection
            if (metadataReferences.Any(r => r.FilePath == type.Assembly.Location))
                return true;

            //construct the metadata
            var metadataReference = MetadataReference.CreateFromFile(type.Assembly.Location);
            //Add to the internal collection of assemblies
            metadataReferences.Add(metadataReference);
        }
        catch
        {
            return false;
        }

        return true;
    }

    /// <summary>
    /// Attempt to add an assembly to the set of references.
    /// </summary>
    /// <param name="assemblyDll">A physical path or filename to find an assembly at (e.g. System.Text.Regex.dll).</param>
    /// <returns>The initial collection for fluency.</returns>
    public MetadataReferenceGatherer AddAssembly(string assemblyDll)
    {
        // The result is discarded, so a missing or unloadable file leaves the chain running
        // without a trace.
        MaybeAddAssembly(assemblyDll);
        return this;
    }

    /// <summary>
    /// Adds a MetadataReference based on the location of the type's assembly.
    /// </summary>
    /// <param name="type">The type whose assembly we should add.</param>
    /// <returns>The initial collection for fluency.</returns>
    public MetadataReferenceGatherer AddAssembly(Type type)
    {
        MaybeAddAssembly(type);
        return this;
    }

    /// <summary>
    /// Attempt to add a collection of assemblies to the set of references.
    /// </summary>
    /// <param name="assemblyDlls">Physical paths or filenames to find assemblies at (e.g. System.Text.Regex.dll).</param>
    /// <returns>True if this worked, otherwise false.</returns>
    public bool MaybeAddAssemblies(params string[] assemblyDlls) => assemblyDlls.Aggregate(true, (all, assemblyDll) => MaybeAddAssembly(assemblyDll) && all);

    /// <summary>
    /// Attempt to add a collection of assemblies to the set of references.
    /// </summary>
    /// <param name="assemblyDlls">Physical paths or filenames to find assemblies at (e.g. System.Text.Regex.dll).</param>
    /// <returns>The initial collection for fluency.</returns>
    public MetadataReferenceGatherer AddAssemblies(params string[] assemblyDlls)
    {
        // Each failure is ignored, and a null array throws here rather than returning. Use
        // MaybeAddAssemblies to learn whether every entry was added.
        foreach (string r in assemblyDlls)
            AddAssembly(r);
        return this;
    }

    #endregion fluent

    //0-----------------

    /// <summary>
    /// Adds the default collection of MetadataReference; we do this on construction assuming we need to add
    /// defaults.
    /// We add in the absolute minimum since we want run-time assemblies to be **configurable** via the
    /// `DotNetCompiler` class.
    /// </summary>
    private void AddDefaultReferences()
    {
        // We need to do it this way rather than adding all in the .Net Core directory
        // because that includes multiple versions of System.Private.CoreLib (e.g.), causing a compiler error.

        // (GetDirectoryName returns the path with no trailing slash)
        string defaultPath = Path.GetDirectoryName(typeof(object).Assembly.Location);

        // Every entry is already an absolute path into the runtime directory, so the fallback
        // lookup is never needed. Any file this runtime lacks is skipped silently.
        AddAssemblies(Path.Combine(defaultPath, "System.Private.CoreLib.dll"),
                      Path.Combine(defaultPath, "System.Runtime.dll"),
                      Path.Combine(defaultPath, "System.Console.dll"),
                      //System
                      Path.Combine(defaultPath, "netstandard.dll"),
                      Path.Combine(defaultPath, "System.Text.RegularExpressions.dll"),
                      //System.Linq
                      Path.Combine(defaultPath, "System.Linq.dll"),
                      Path.Combine(defaultPath, "System.Linq.Expressions.dll"),
                      //System.IO
                      Path.Combine(defaultPath, "System.IO.dll"),
                      //System.Net
                      Path.Combine(defaultPath, "System.Net.Primitives.dll"),
                      Path.Combine(defaultPath, "System.Net.Http.dll"),
                      Path.Combine(defaultPath, "System.Private.Uri.dll"),
                      Path.Combine(defaultPath, "System.Reflection.dll"),
                      Path.Combine(defaultPath, "System.ComponentModel.Primitives.dll"),
                      Path.Combine(defaultPath, "System.Globalization.dll"),
                      Path.Combine(defaultPath, "System.Collections.Concurrent.dll"),
                      Path.Combine(defaultPath, "System.Collections.NonGeneric.dll")
                      );

        // GetType() is the runtime type, so for a derived gatherer this adds the derived class's
        // assembly rather than the one holding MetadataReferenceGatherer.
        AddAssembly(GetType());
    }
}
