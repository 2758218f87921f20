/* Stand-in for the host's jQuery UI 1.8 tabs API, which a DNN 5 page gave its modules and no registry
   serves. jQuery UI 1.14's tabs widget does the work; this adds only the 1.8 members that the LiveTabs
   module's script calls: the options selected, cookie and fx, the methods select and rotate, and the
   tabsshow event with ui.index, ui.tab and ui.panel. */
(function ($) {
    $.widget("ui.tabs", $.ui.tabs, {
        _create: function () {
            var o = this.options;
            if (typeof o.selected === "number") {
                o.active = o.selected;
            }
            if (o.fx) {
                o.show = o.hide = true;
            }
            this._super();
            this._on({
                tabsactivate: function (event, ui) {
                    if (o.cookie) {
                        $.cookie(o.cookie.name, o.active, o.cookie);
                    }
                    this._trigger("show", event, { index: o.active, tab: ui.newTab.find(".ui-tabs-anchor")[0], panel: ui.newPanel[0] });
                }
            });
        },

        _show: function (element, options, callback) {
            return this.options.fx ? element.animate(this.options.fx, callback) : this._super(element, options, callback);
        },

        _hide: function (element, options, callback) {
            return this.options.fx ? element.animate(this.options.fx, callback) : this._super(element, options, callback);
        },

        select: function (index) {
            this.option("active", index);
        },

        rotate: function (ms) {
            var that = this, rotation = setInterval(function () {
                that.option("active", (that.options.active + 1) % that.tabs.length);
            }, ms);
            this._on(this.anchors, { click: function () { clearInterval(rotation); } });
        }
    });
})(jQuery);
