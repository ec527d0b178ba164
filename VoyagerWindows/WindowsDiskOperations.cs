/*
 * Windows disk operations; the class adds nothing to DiskOperations.
 */
using DiskSupport;

namespace VoyagerWindows;

public class WindowsDiskOperations : DiskOperations;
