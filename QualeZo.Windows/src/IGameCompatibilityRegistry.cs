/*
 * Contract that lists compatibility value candidates, reads each as an optional string, and
 * replaces it.
 */
namespace QualeZo.Windows;
using Microsoft.Win32;
internal interface IGameCompatibilityRegistry{IEnumerable<GameCompatibilityValue>Candidates();string? Read(GameCompatibilityValue value);void Replace(GameCompatibilityValue value,string? replacement);}
