// TEMPORARY: minimal bodies so the build goes green while the issues are open.
// Each group is replaced by real code in its own file; delete a group's lines (keep the headers) when done.
using System;
using System.Collections.Generic;
using System.Windows.Forms;
using GTA;
using GTA.Math;
using NativeUI;

public partial class Dealership_Management
{
    // --- issue 3: saving and loading (+ issue 8: personal vehicles) ---
    // --- issue 4: input and settings ---
    // --- issue 5: dealerships, slots, customers ---
    // --- issue 6: services ---
    // --- issue 7: dealer core ---
    // --- end ---
}

// --- issue 6: services (classes) ---
// --- end ---
