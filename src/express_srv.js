// JalteTor's Express server. Methods.Start() reads this file and runs it through Edge.Func, with
// { port, path (the workspace), readJSON, createReceipt, getState }: the last three are .NET functions.
var express = require('express');
var path = require('path');

return function (data, callback) {
    var app = express();
    app.use(express.static(path.join(data.path, 'public')));
    app.use(express.json());

    app.get('/', function (req, res) {
        res.sendFile(path.join(data.path, 'views', 'index.html'));
    });

    app.get(/^\/state\/(.+)$/, function (req, res) {
        var name = req.params[0];
        data.readJSON({ path: path.join(data.path, 'states'), filename: name + '.json' }, function (error, text) {
            if (error) return res.status(404).send(error);
            data.getState({ cookies: req.headers.cookie || '', name: name, data: text }, function (error, state) {
                if (error || !state) return res.status(500).send(error || 'state ' + name + ' is not JSON');
                res.type('json').send(state);
            });
        });
    });

    app.post('/receipt', function (req, res) {
        var receipt = { rawhtml: req.body.rawhtml, width: req.body.width, rootpath: data.path + '/' };
        data.createReceipt(receipt, function (error, answer) {
            if (error) return res.status(500).send(error);
            res.type('json').send(answer);
        });
    });

    app.listen(data.port, function () {
        console.log('listening on port ' + data.port);
        callback(null, null);
    });
};
