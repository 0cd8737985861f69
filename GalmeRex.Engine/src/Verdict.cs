/*
 * Three-way frame verdict; Comparison only pairs frames whose effective verdict is Keep.
 */
namespace GalmeRex.Engine;

public enum Verdict { Keep, Review, Reject }
