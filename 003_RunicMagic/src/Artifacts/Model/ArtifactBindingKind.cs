namespace RunicMagic.Artifacts.Model;

/// <summary>
/// Mechanism for a finite physical teacher. It is not a hidden gameplay class.
/// </summary>
public enum ArtifactBindingKind { AncientTome, RunicFragment, RuneLesson }
