/*
 * Holds two migration steps, each marked with pre-condition "EIF" 1, post-condition "EIF" 2, a
 * configuration file and an affected entity type or relation. The first sets BytesPerLine on each
 * Srec exporter file element while its entity type is replaced. The second fills the output
 * relation torneTec_EIF_Addressable. It indexes input symbols by the address of their first
 * segment, then matches occurrences from seven input relations by their own Address value. The
 * steps share no state, and each resolves its accessors at the start of Migrate.
 */
using System.Linq;
using System.Collections.Generic;
using TorneTec.Hbc.Data.Kernel.Migration;
using TorneTec.Hbc.Data;

namespace torneTec.EIF.Migrator
{
    public class Migrator1_2
    {
        [MigrationStepAffectedEntityType("torneTec_EIF_Exporter_File_Srec")]
        [MigrationStepConfigurationFile("Migration/2/1010_torneTec.EIF.Datamanager.Exporter.Srec.Datakernel.xml")]
        [MigrationStepPreCondition("EIF", 1)]
        [MigrationStepPostCondition("EIF", 2)]
        public class Migrate_BytesPerLine : IMigrationStep
        {
            public void Migrate(Access input, Access output, MigrationHelper helper)
            {
                // The accessor comes from output because the value is written into the migrated
                // data, not read from the input.
                IDataAccessor<byte> datBytesPerLine = output.DataAspect.GetDataAccessor<byte>("BytesPerLine");

                // Source and target type names are identical, so the type is kept and the callback
                // runs once per element.
                helper.ReplaceEntityType("torneTec_EIF_Exporter_File_Srec", "torneTec_EIF_Exporter_File_Srec", null,
                    elem =>
                    {
                        // Every element gets 20, whatever value it held before.
                        datBytesPerLine.SetValue(elem, 20); 
                    });
            }
		}

        [MigrationStepConfigurationFile("Migration/2/1010_torneTec.EIF.Datamanager.Base.Datakernel.xml")]
        [MigrationStepAffectedRelation("torneTec_EIF_Addressable")]
        [MigrationStepPreCondition("EIF", 1)]
        [MigrationStepPostCondition("EIF", 2)]
        public class MigrateRelation_Addressable : IMigrationStep
        {
            public void Migrate(Access input, Access output, MigrationHelper helper)
            {
                // These seven input relations supply the occurrences that are merged into one list
                // below.
                IRelationAccessor relSWModuleOccurrenceEntities = input.DataAspect.GetRelationAccessor("torneTec_EIF_SWModule_OccurrenceEntities");
                IRelationAccessor relSWModuleFunctionVoidVoidEntities = input.DataAspect.GetRelationAccessor("torneTec_EIF_SWModule_dsEcuService_Function_void_voidEntities");
                IRelationAccessor relSWModuleFunctionVoidUint8Entities = input.DataAspect.GetRelationAccessor("torneTec_EIF_SWModule_dsEcuService_Function_void_UInt8Entities");
                IRelationAccessor relSWModuleFunctionVoidUint16Entities = input.DataAspect.GetRelationAccessor("torneTec_EIF_SWModule_dsEcuService_Function_void_UInt16Entities");
                IRelationAccessor relSWModuleFunctionCallVoidVoidEntities = input.DataAspect.GetRelationAccessor("torneTec_EIF_SWModule_dsEcuService_FunctionCall_void_voidEntities");
                IRelationAccessor relSWModuleFunctionCallVoidUint8Entities = input.DataAspect.GetRelationAccessor("torneTec_EIF_SWModule_dsEcuService_FunctionCall_void_UInt8Entities");
                IRelationAccessor relSWModuleFunctionCallVoidUint16Entities = input.DataAspect.GetRelationAccessor("torneTec_EIF_SWModule_dsEcuService_FunctionCall_void_UInt16Entities");

                // Only this accessor is taken from output; all lookups read input.
                IRelationAccessor relAddressable = output.DataAspect.GetRelationAccessor("torneTec_EIF_Addressable");

                IRelationAccessor relSymbol = input.DataAspect.GetRelationAccessor("torneTec_EIF_SymbolEntities");
                IRelationAccessor relSegmentableInt = input.DataAspect.GetRelationAccessor("torneTec_EIF_Segmentable_Int");
                // The same Address accessor is used on segments when indexing and on occurrences
                // when matching.
                IDataAccessor<ulong> datAddressOfSym = input.DataAspect.GetDataAccessor<ulong>("Address");

                var symbolByAddr = new Dictionary<ulong, IObjectBase>();

                foreach (var sym in relSymbol.TopNodes)
                {
                    // Only the first child segment counts, so a symbol without a segment is never
                    // indexed and can never be linked.
                    var seg = relSegmentableInt.Children(sym).FirstOrDefault();
                    if (seg != null)
                    {
                        var addrOfSym = datAddressOfSym.GetValue(seg);

                        IObjectBase existingSym;
                        // The first symbol seen at an address wins. If two symbols both have
                        // segments at 0x1000, only the one earlier in TopNodes is kept. This check
                        // also keeps Add from throwing on a duplicate key.
                        if (!symbolByAddr.TryGetValue(addrOfSym, out existingSym))
                        {
                            symbolByAddr.Add(addrOfSym, sym);
                        }
                    }
                }

                // ToList makes a list that AddRange can append to, and the order follows the seven
                // relations above.
                var allSWInstOccurrences = relSWModuleOccurrenceEntities.TopNodes.ToList();
                allSWInstOccurrences.AddRange(relSWModuleFunctionVoidVoidEntities.TopNodes);
                allSWInstOccurrences.AddRange(relSWModuleFunctionVoidUint8Entities.TopNodes);
                allSWInstOccurrences.AddRange(relSWModuleFunctionVoidUint16Entities.TopNodes);
                allSWInstOccurrences.AddRange(relSWModuleFunctionCallVoidVoidEntities.TopNodes);
                allSWInstOccurrences.AddRange(relSWModuleFunctionCallVoidUint8Entities.TopNodes);
                allSWInstOccurrences.AddRange(relSWModuleFunctionCallVoidUint16Entities.TopNodes);

                for (int i = 0; i < allSWInstOccurrences.Count; i++)
                {
                    var swIntance = allSWInstOccurrences[i];
                    // The address is read directly from the occurrence, not through a segment as
                    // done for symbols.
                    var addr = (ulong)datAddressOfSym.GetValue(swIntance);

                    IObjectBase sym;

                    if (symbolByAddr.TryGetValue(addr, out sym))
                    {
                        // An occurrence with no symbol at its address is skipped. A symbol that
                        // matches several occurrences gets one pair for each of them.
                        relAddressable.Add(sym, swIntance, null);
                    }
                }
            }
		}
	}
}
