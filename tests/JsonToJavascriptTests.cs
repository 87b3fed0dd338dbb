/*
 * Feeds layout JSON strings to BakeQooxdooClass and checks the JavaScript class text it returns.
 * One test covers a valid layout: root substitution, property conversion, nested containers, item
 * options and skipped dummies. The other covers five faulty layouts and checks that each problem
 * is reported inside the generated class text.
 */
using System.Collections.Generic;
using System.Text.RegularExpressions;
using Xunit;

namespace QooxdooLayoutService.Tests
{
    public class JsonToJavascriptTests
    {
        [Fact]
        public void BakesContainersPropertiesAndItems()
        {
            // The doubled quotes give caption the value it's, which must come out escaped. The
            // third item carries objdummy and should produce no add call.
            string layout = @"{ 'objname': 'main', 'objcontainer': {
                'objclass': 'qx.ui.container.Composite',
                'objlayout': { 'objclass': 'qx.ui.layout.HBox' },
                'caption': ""it's"", 'hint': 'tnf:Hint', 'enabled': false, 'opacity': 0.5, 'padding': [ 5, 10 ],
                'objitems': [
                    { 'objitem': { 'objclass': 'qx.ui.container.Composite', 'objid': 'inner', 'objitems': [] } },
                    { 'objitem': { 'objclass': 'qx.ui.basic.Label', 'value': 'x', 'objoptions': { 'flex': 1, 'edge': 'north' } } },
                    { 'objitem': { 'objclass': 'qx.ui.basic.Label', 'objdummy': true } }
                ] } }";

            string js = JsonToJavascript.BakeQooxdooClass("app.Layouts", new Dictionary<string, string> { { "main", layout } });

            Assert.Contains("main: function(oRootSubstitute)", js);
            // The root variable is named from its index 0 plus the last segment of its class. A
            // truthy oRootSubstitute argument replaces the new root object.
            Assert.Contains("var o0Composite = oRootSubstitute ? oRootSubstitute : new qx.ui.container.Composite();", js);
            // Expected conversions: objlayout becomes a nested new ... .set call, the apostrophe
            // is backslash-escaped, the tnf: value becomes an app.tr call, booleans and numbers
            // stay unquoted, and arrays lose their spaces.
            Assert.Contains("o0Composite.set({ layout: new qx.ui.layout.HBox().set({  }), caption: 'it\\'s', hint: app.tr('tnf:Hint'), enabled: false, opacity: 0.5, padding: [5,10] });", js);
            Assert.Contains("var o1Composite = new qx.ui.container.Composite().set({  });", js);
            // A nested container gets its own numbered variable. Its objid is assigned as a plain
            // property after creation rather than passed through set.
            Assert.Contains("o1Composite.objid = 'inner';", js);
            Assert.Contains("o0Composite.add( o1Composite );", js);
            // A non-container item is created inline in the add call, and its objoptions become
            // the second argument.
            Assert.Contains("o0Composite.add( new qx.ui.basic.Label().set({ value: 'x' }), { flex: 1, edge: 'north' } );", js);
            // Only the inner container and the Label are added, so the objdummy item is skipped.
            Assert.Equal(2, Regex.Matches(js, @"\.add\(").Count);
            Assert.Contains("return o0Composite;", js);
            Assert.DoesNotContain("ERROR", js);
        }

        [Fact]
        public void ReportsLayoutErrorsInTheClass()
        {
            // Each key is a layout name, and each value breaks one rule: no objname, an objname
            // that differs from the key, no root container, an objid used twice, and JSON cut
            // short.
            var layouts = new Dictionary<string, string>
            {
                { "noname", "{ 'objcontainer': { 'objclass': 'a.B' } }" },
                { "wrongname", "{ 'objname': 'other', 'objcontainer': { 'objclass': 'a.B' } }" },
                { "noroot", "{ 'objname': 'noroot' }" },
                { "twice", "{ 'objname': 'twice', 'objcontainer': { 'objclass': 'a.B', 'objid': 'x', 'objitems': [ { 'objitem': { 'objclass': 'a.C', 'objid': 'x' } } ] } }" },
                { "broken", "{ 'objname': " }
            };

            string js = JsonToJavascript.BakeQooxdooClass("app.Layouts", layouts);

            Assert.Contains("- parseJson( noname ) - 'objname' is undefined", js);
            Assert.Contains("- parseJson( wrongname ) - 'objname' is 'other', should be 'wrongname'", js);
            Assert.Contains("- parseJson( noroot ) - 'objcontainer' is undefined", js);
            // A layout without a root still gets a member, as an empty object.
            Assert.Contains("noroot: {}", js);
            Assert.Contains("- parseJson( twice ) - multiple object ID used: 'x'", js);
            // Unparseable JSON yields a comment with its name and an ERROR note, and no member at
            // all (checked next).
            Assert.Contains("/* broken */    /* ERROR: ", js);
            Assert.DoesNotContain("broken:", js);
        }
    }
}
