namespace MediaAnalyzer.Tapes;

// The loader that wrote a tape file: its name, and the machines it runs on.
public record TapeLoader(string Name, string Machines);
