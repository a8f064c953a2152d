/*
 * Contract for system settings: paths, an optional company id, the phase to stop after, run
 * switches, overlap settings and the import mode.
 */
namespace AppBackend.Interfaces
{ 
	public interface ISystemConfig
	{
		string R2PBin { get; set; }
		string SourceDataDirectory { get; set; }

		int? CompanyId { get; set; }
		ImportPhase FinishAfterImportPhase { get; set; }
		int PhaseCount { get; set; }

		bool NoR2P { get; set; }
		bool NoGUI { get; set; }
		bool OnlyExactOverlapping { get; set; }
		int? OverlappingPercentage { get; set; }

		ImportMode ImportMode { get; set; }
	}
}
