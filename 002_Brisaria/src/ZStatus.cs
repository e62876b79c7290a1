// The native result code that the imports return, checked with ZResult.Check.
global using ZStatus = System.Int32;
