/*
 * Builds a small EIF version 1 input model and runs every migration step in the Migrator1_2
 * assembly whose precondition is model EIF version 1, each with the same input and output. It then
 * prints each Srec file with its BytesPerLine, and each symbol-to-instance link of the Addressable
 * relation, from the output.
 */
using System;
using System.Reflection;
using TorneTec.Hbc.Data;
using TorneTec.Hbc.Data.Kernel.Migration;

namespace torneTec.EIF.Migrator.Example
{
    // Does the migration host's part on a small EIF version 1 model and prints the output model.
    public static class Program
    {
        public static void Main()
        {
            var input = new Access();
            var output = new Access();
            // Names are set and later read through this input accessor, even on entities taken
            // from the output, so printing works only while the output holds the same entity
            // objects.
            var name = input.DataAspect.GetDataAccessor<string>("Name");

            // Uses the relation name also as the entity type, and a null parent makes the entity a
            // top node of that relation.
            IObjectBase Add(string relation, IObjectBase parent, string entityName, ulong address)
            {
                var entity = input.DataAspect.CreateEntity(relation);
                name.SetValue(entity, entityName);
                input.DataAspect.GetDataAccessor<ulong>("Address").SetValue(entity, address);
                input.DataAspect.GetRelationAccessor(relation).Add(parent, entity, null);
                return entity;
            }

            foreach (var file in new[] { "boot.s19", "application.s19" })
            {
                name.SetValue(input.DataAspect.CreateEntity("torneTec_EIF_Exporter_File_Srec"), file);
            }
            foreach (var (symbolName, address) in new[] { ("EngineSpeed", 0x8000UL), ("ResetCounter", 0x8100UL) })
            {
                // The inner call makes a symbol at address 0; its real address sits on its one
                // segment child, for example 0x8000 for EngineSpeed.
                Add("torneTec_EIF_Segmentable_Int", Add("torneTec_EIF_SymbolEntities", null, symbolName, 0), "segment", address);
            }
            Add("torneTec_EIF_SWModule_OccurrenceEntities", null, "EngineSpeed occurrence", 0x8000);
            Add("torneTec_EIF_SWModule_dsEcuService_FunctionCall_void_UInt16Entities", null, "SetEngineSpeed call", 0x8000);
            Add("torneTec_EIF_SWModule_dsEcuService_Function_void_voidEntities", null, "ResetCounter service", 0x8100);
            Add("torneTec_EIF_SWModule_OccurrenceEntities", null, "Unmapped occurrence", 0x9000);

            foreach (var type in typeof(Migrator1_2).Assembly.GetTypes())
            {
                // The pattern fails on a type without the attribute as well as on another model or
                // version; a matching type needs a public parameterless constructor and must
                // implement IMigrationStep, or the call or the cast throws.
                if (type.GetCustomAttribute<MigrationStepPreConditionAttribute>() is { Model: "EIF", Version: 1 })
                {
                    ((IMigrationStep)Activator.CreateInstance(type)).Migrate(input, output, new MigrationHelper(input, output));
                }
            }

            var bytesPerLine = output.DataAspect.GetDataAccessor<byte>("BytesPerLine");
            foreach (var file in output.DataAspect.GetEntities("torneTec_EIF_Exporter_File_Srec"))
            {
                Console.WriteLine(name.GetValue(file) + ": BytesPerLine " + bytesPerLine.GetValue(file));
            }
            var addressable = output.DataAspect.GetRelationAccessor("torneTec_EIF_Addressable");
            foreach (var symbol in addressable.TopNodes)
            {
                foreach (var instance in addressable.Children(symbol))
                {
                    Console.WriteLine(name.GetValue(symbol) + " -> " + name.GetValue(instance));
                }
            }
        }
    }
}
