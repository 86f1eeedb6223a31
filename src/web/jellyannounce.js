// JellyAnnounce banner script: loaded into every page of the web client, it shows the signed-in
// user's pending announcements as banners until they are dismissed.
(function () {
    'use strict';

    // Runs before anyone has signed in, so it waits for an ApiClient with an access token.
    function whenSignedIn(callback) {
        if (window.ApiClient && window.ApiClient.accessToken()) callback(window.ApiClient);
        else setTimeout(function () { whenSignedIn(callback); }, 1000);
    }

    function request(apiClient, type, path) {
        return apiClient.ajax({ type: type, url: apiClient.getUrl('JellyAnnounce/' + path), dataType: 'json' });
    }

    function banner(apiClient, n) {
        var box = document.createElement('div');
        box.className = 'jellyannounce-banner';
        var title = document.createElement('strong');
        title.textContent = n.Title;
        var message = document.createElement('p');
        message.textContent = n.Message;
        var sender = document.createElement('small');
        sender.textContent = 'From ' + n.CreatedByUsername;
        var dismiss = document.createElement('button');
        dismiss.type = 'button';
        dismiss.textContent = 'Dismiss';
        dismiss.addEventListener('click', function () {
            request(apiClient, 'POST', 'notifications/' + n.Id + '/dismiss').then(function () { box.remove(); });
        });
        box.append(dismiss, title, message, sender);
        return box;
    }

    // Each poll shows what is pending now, so turned-off and deleted announcements go too.
    function poll(apiClient) {
        request(apiClient, 'GET', 'pending').then(function (pending) {
            var banners = document.getElementById('jellyannounce-banners');
            if (!banners) {
                banners = document.createElement('div');
                banners.id = 'jellyannounce-banners';
                document.body.appendChild(banners);
            }
            banners.replaceChildren.apply(banners, pending.map(function (n) { return banner(apiClient, n); }));
        }).catch(function () { /* tried again at the next poll */ });
    }

    whenSignedIn(function (apiClient) {
        request(apiClient, 'GET', 'config').then(function (config) {
            poll(apiClient);
            setInterval(function () { poll(apiClient); }, config.pollIntervalSeconds * 1000);
        });
    });
})();
