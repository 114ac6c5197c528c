/*
 * Checks how parameter values pass between the model and spreadsheet cells. It covers keys that
 * name a parameter, which must serialize and parse, and each storage kind, which reads into a cell
 * value and writes back from text or numbers. Each test works on the first wall of a fresh model.
 * It fetches parameters through P and writes through Write, which runs TryWrite inside a committed
 * transaction and checks that success and a null error agree. A refused write must leave the
 * stored value as it was, and several tests check this after the refusal.
 */
using Autodesk.Revit.DB;
using ParameterExchange.Core;
using Xunit;

namespace ParameterExchange.Tests;

public class ParameterAccessorTests
{
    /// <summary>
    /// xUnit builds a new class instance for every test, so each test gets its own model and
    /// earlier writes don't carry over between tests.
    /// </summary>
    private readonly TestModel _model = new TestModel();
    private readonly Element _wall;

    public ParameterAccessorTests()
    {
        // The first wall is W1, whose 10 feet of length reads as 3048 mm in the length test.
        _wall = _model.Instances(_model.Walls).First();
    }

    private Parameter P(Definition definition) => _wall.get_Parameter(definition);

    private string Write(Definition definition, object cell)
    {
        using var transaction = new Transaction(_model.Doc, "Test");
        transaction.Start();
        bool written = ParameterAccessor.TryWrite(_model.Doc, P(definition), cell, out string error);
        // The transaction commits even when the write fails. The following asserts see whatever
        // TryWrite left, and the refusal cases expect the earlier value.
        transaction.Commit();
        // Success and error must match: true with a null message, or false with one.
        Assert.Equal(written, error == null);
        return error;
    }

    [Fact]
    public void Keys_round_trip_in_a_fixed_form_and_unknown_text_is_refused()
    {
        var builtIn = TestModel.Key(_wall, _model.Mark);
        var shared = TestModel.Key(_wall, _model.FireRated);
        var named = TestModel.Key(_wall, _model.Panels);
        Assert.Equal("Instance|BIP|-1001203", builtIn.Serialize());
        Assert.Equal("Instance|GUID|" + TestModel.FireRatedGuid, shared.Serialize());
        Assert.Equal("Instance|NAME|Panels", named.Serialize());
        foreach (var key in new[] { builtIn, shared, named })
            Assert.Equal(key, ParameterKey.Deserialize(key.Serialize()));
        // Scope is part of the key: the same built-in id under Type parses to a different key than
        // the Instance one.
        Assert.NotEqual(builtIn, ParameterKey.Deserialize("Type|BIP|-1001203"));

        // Each text breaks one rule of the form scope|kind|id: it is empty, has no separators, has
        // a non-numeric id, has an id of -1, has an unknown scope, has a GUID that doesn't parse,
        // has an empty name, or has an unknown kind.
        foreach (var text in new[] { "", "Mark", "Instance|BIP|abc", "Instance|BIP|-1", "Other|NAME|Mark", "Instance|GUID|x", "Instance|NAME|", "Instance|XYZ|1" })
            Assert.Null(ParameterKey.Deserialize(text));
    }

    [Fact]
    public void Yes_no_values_read_and_write_as_words()
    {
        Assert.Equal("No", ParameterAccessor.ReadForExcel(P(_model.FireRated)));
        // Text is trimmed and matched regardless of case, so " YES " sets the flag. An empty cell
        // then clears it to 0, and a boolean true sets 1.
        Assert.Null(Write(_model.FireRated, " YES "));
        Assert.Equal("Yes", ParameterAccessor.ReadForExcel(P(_model.FireRated)));
        Assert.Null(Write(_model.FireRated, ""));
        Assert.Equal(0, P(_model.FireRated).AsInteger());
        Assert.Null(Write(_model.FireRated, true));
        Assert.Equal(1, P(_model.FireRated).AsInteger());
        Assert.Equal(Strings.WriteExpectedYesNo("maybe"), Write(_model.FireRated, "maybe"));
        Assert.Equal(1, P(_model.FireRated).AsInteger());
    }

    [Fact]
    public void Whole_numbers_round_and_refuse_text()
    {
        Assert.Equal(3L, ParameterAccessor.ReadForExcel(P(_model.Panels)));
        // Midpoints round to the even neighbour: "2.5" stores 2 and 3.5 stores 4.
        Assert.Null(Write(_model.Panels, "2.5"));
        Assert.Equal(2, P(_model.Panels).AsInteger());
        Assert.Null(Write(_model.Panels, 3.5));
        Assert.Equal(4, P(_model.Panels).AsInteger());
        Assert.Equal(Strings.WriteExpectedInteger("many"), Write(_model.Panels, "many"));
        // A comma is neither a decimal mark nor a thousands separator here, and AreEquivalent
        // likewise doesn't treat "0,4" as 4.
        Assert.Equal(Strings.WriteExpectedInteger("1,5"), Write(_model.Panels, "1,5"));
        Assert.Equal(4, P(_model.Panels).AsInteger());
        Assert.False(ParameterAccessor.AreEquivalent("0,4", 4L));
    }

    [Fact]
    public void Numbers_are_in_display_units_and_text_may_name_its_unit()
    {
        // Stored lengths are in feet and cells show millimetres: 10 ft times 304.8 gives 3048.
        Assert.Equal(3048.0, (double)ParameterAccessor.ReadForExcel(P(_model.Length)), 9);
        Assert.Null(Write(_model.Length, 2500.0));
        Assert.Equal(2500 / 304.8, P(_model.Length).AsDouble(), 9);
        // Text can carry its own unit: "2.5 m" stores 2.5 / 0.3048 feet, and "1200mm" needs no
        // space. A foreign unit such as kg is refused, as is a comma decimal.
        Assert.Null(Write(_model.Length, "2.5 m"));
        Assert.Equal(2.5 / 0.3048, P(_model.Length).AsDouble(), 9);
        Assert.Null(Write(_model.Length, "1200mm"));
        Assert.Equal(1200 / 304.8, P(_model.Length).AsDouble(), 9);
        Assert.Equal(Strings.WriteUnreadableNumber("long"), Write(_model.Length, "long"));
        Assert.Equal(Strings.WriteUnreadableNumber("3 kg"), Write(_model.Length, "3 kg"));
        Assert.Equal(Strings.WriteUnreadableNumber("2,5"), Write(_model.Length, "2,5"));
        Assert.Equal(1200 / 304.8, P(_model.Length).AsDouble(), 9);
    }

    [Fact]
    public void References_read_as_names_and_write_by_name_or_id()
    {
        Assert.Equal("Level 1", ParameterAccessor.ReadForExcel(P(_model.BaseLevel)));
        // Names match without regard to case, and a numeric text is taken as an element id.
        Assert.Null(Write(_model.BaseLevel, "level 2"));
        Assert.Equal(_model.Level2.Id, P(_model.BaseLevel).AsElementId());
        Assert.Null(Write(_model.BaseLevel, _model.Level1.Id.Value.ToString()));
        Assert.Equal(_model.Level1.Id, P(_model.BaseLevel).AsElementId());
        Assert.Equal(Strings.WriteUnknownElementName("Roof"), Write(_model.BaseLevel, "Roof"));
        // A null cell clears the reference, which then reads back as null rather than as a name.
        Assert.Null(Write(_model.BaseLevel, null));
        Assert.Null(ParameterAccessor.ReadForExcel(P(_model.BaseLevel)));
    }

    [Fact]
    public void Read_only_and_missing_parameters_are_refused()
    {
        // Area is added read-only and Width exists only on doors, so the wall's lookup yields the
        // missing-parameter message.
        Assert.Equal(Strings.WriteReadOnly, Write(_model.Area, 5.0));
        Assert.Equal(Strings.WriteParameterMissing, Write(_model.Width, 5.0));
        // A type-scoped key is not found on the instance host. Resolving the host with Type scope
        // reaches the wall type, whose Finish material reads as its name.
        Assert.Null(ParameterAccessor.Find(ParameterAccessor.Host(_model.Doc, _wall, ParameterScope.Instance), TestModel.Key(_model.WallType, _model.Finish)));
        Assert.Equal("Concrete", ParameterAccessor.ReadForExcel(
            ParameterAccessor.Find(ParameterAccessor.Host(_model.Doc, _wall, ParameterScope.Type), TestModel.Key(_model.WallType, _model.Finish, ParameterScope.Type))));
    }
}
