/*
 * Checks two steps of Migrator1_2 on in-memory models: one must give every Srec file a
 * BytesPerLine of 20, the other must link each symbol to the instances at its segment address in
 * the Addressable relation. xUnit makes a new class instance per test, so input and output start
 * empty each time. Add and AddSymbol fill the input, and MigrateAddressable runs the step with a
 * new helper and returns the output relation.
 */
using System.Linq;
using TorneTec.Hbc.Data;
using TorneTec.Hbc.Data.Kernel.Migration;
using Xunit;

namespace torneTec.EIF.Migrator.Tests
{
    public class Migrator1_2Tests
    {
        private const string Occurrences = "torneTec_EIF_SWModule_OccurrenceEntities";
        private const string Srec = "torneTec_EIF_Exporter_File_Srec";

        private readonly Access input = new Access();
        private readonly Access output = new Access();

        [Fact]
        public void Migrate_BytesPerLine_SetsTwentyOnEachSrecFile()
        {
            var files = new[] { input.DataAspect.CreateEntity(Srec), input.DataAspect.CreateEntity(Srec) };

            new Migrator1_2.Migrate_BytesPerLine().Migrate(input, output, new MigrationHelper(input, output));

            var bytesPerLine = output.DataAspect.GetDataAccessor<byte>("BytesPerLine");
            // Assert.Equal on sequences also checks order, so the files must come out as the same
            // objects in the order they were made.
            Assert.Equal(files, output.DataAspect.GetEntities(Srec));
            Assert.All(files, file => Assert.Equal(20, bytesPerLine.GetValue(file)));
        }

        [Fact]
        public void MigrateRelation_Addressable_LinksSymbolToEveryInstanceAtItsAddress()
        {
            var symbol = AddSymbol(0x100);
            // Occurrences come first, then the six service lists in this order, one entity each at
            // 0x100; the assertion below expects the children in exactly that order.
            var instances = new[] { "Function_void_void", "Function_void_UInt8", "Function_void_UInt16", "FunctionCall_void_void", "FunctionCall_void_UInt8", "FunctionCall_void_UInt16" }
                .Select(list => "torneTec_EIF_SWModule_dsEcuService_" + list + "Entities").Prepend(Occurrences)
                .Select(list => Add(list, null, 0x100)).ToList();

            var addressable = MigrateAddressable();

            Assert.Equal(new[] { symbol }, addressable.TopNodes);
            Assert.Equal(instances, addressable.Children(symbol));
        }

        // Skips a symbol with no segment; the first segment and the first symbol at an address count.
        [Fact]
        public void MigrateRelation_Addressable_KeepsItsAddressRules()
        {
            // Trace: this symbol has no segment, first has segments 0x10 and 0x20, and the third
            // shares 0x10. Only the 0x10 occurrence may link, and only to first, while 0x20 (a
            // second segment) and 0x30 (no segment) stay unlinked.
            AddSymbol();
            var first = AddSymbol(0x10, 0x20);
            AddSymbol(0x10);
            var atFirstSegment = Add(Occurrences, null, 0x10);
            Add(Occurrences, null, 0x20);
            Add(Occurrences, null, 0x30);

            var addressable = MigrateAddressable();

            Assert.Equal(new[] { first }, addressable.TopNodes);
            Assert.Equal(new[] { atFirstSegment }, addressable.Children(first));
        }

        private IObjectBase AddSymbol(params ulong[] segmentAddresses)
        {
            // A symbol's own address is 0; its addresses live on its segment children.
            var symbol = Add("torneTec_EIF_SymbolEntities", null, 0);
            foreach (var address in segmentAddresses)
            {
                Add("torneTec_EIF_Segmentable_Int", symbol, address);
            }
            return symbol;
        }

        private IObjectBase Add(string relation, IObjectBase parent, ulong address)
        {
            var entity = input.DataAspect.CreateEntity(relation);
            input.DataAspect.GetDataAccessor<ulong>("Address").SetValue(entity, address);
            input.DataAspect.GetRelationAccessor(relation).Add(parent, entity, null);
            return entity;
        }

        private IRelationAccessor MigrateAddressable()
        {
            new Migrator1_2.MigrateRelation_Addressable().Migrate(input, output, new MigrationHelper(input, output));
            return output.DataAspect.GetRelationAccessor("torneTec_EIF_Addressable");
        }
    }
}
