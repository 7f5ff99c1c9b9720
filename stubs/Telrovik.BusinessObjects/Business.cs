// Stand-in for the Business part of Telrovik.BusinessObjects (see ITelrovikService.cs).
namespace Telrovik.BusinessObjects.Business
{
    public enum BusinessBaseControllingGroupType
    {
        Kostenart,
        Kostenstelle,
        Kostenträger
    }
}

namespace Telrovik.BusinessObjects.Business.Kostenart
{
    public class KostenartDto
    {
    }

    public class KostenartListDto
    {
        public int Id { get; set; }
        public bool Artikelplanung { get; set; }
        public Kostenträgerrelevanz Kostenträgerrelevanz { get; set; }
    }

    public enum Kostenträgerrelevanz
    {
        NichtRelevant,
        Relevant
    }
}

namespace Telrovik.BusinessObjects.Business.Kostenstelle
{
    public class KostenstelleListDto
    {
        public int Id { get; set; }
        public string Nummer { get; set; }
    }
}

namespace Telrovik.BusinessObjects.Business.Kostenträger
{
    public class KostenträgerListDto
    {
        public int Id { get; set; }
    }
}
